/*
 * Serializable description of one card: the users found for it, its PIV authentication and
 * signature certificates, and a guid. MakeDeepCopy builds independent copies of the user list and
 * both certificates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IxlaVio.Model
{
    [DataContract(Name = "card")]
    public class CardInfo : IMakeDeepCopy<CardInfo>
    {
        [DataMember(Name = "users")]
        public List<UserInfo> Users { get; set; }

        [DataMember(Name = "pivAuthCert")]
        public CertInfo PivAuthCert { get; set; }

        [DataMember(Name = "signatureCert")]
        public CertInfo SignatureCert { get; set; }

        [DataMember(Name = "guid")]
        public string Guid { get; set; }

        /// <summary>
        /// Users and both certificates start as empty objects, never null.
        /// </summary>
        public CardInfo()
        {
            Users = new List<UserInfo>();
            PivAuthCert = new CertInfo();
            SignatureCert = new CertInfo();
        }

        /// <summary>
        /// Expects Users, PivAuthCert and SignatureCert to be non-null, as the public constructor
        /// leaves them. Guid is a string, so sharing the reference is enough.
        /// </summary>
        private CardInfo(CardInfo copyFrom)
        {
            // We can't use List<T>.MakeDeepCopy() here since List<T> doesn't
            // implement our interface.

            Users = new List<UserInfo>(copyFrom.Users.ConvertAll(ui => ui.MakeDeepCopy()));

            PivAuthCert = copyFrom.PivAuthCert.MakeDeepCopy();
            SignatureCert = copyFrom.SignatureCert.MakeDeepCopy();
            Guid = copyFrom.Guid;
        }

        public CardInfo MakeDeepCopy()
        {
            return new CardInfo(this);
        }
    }
}
