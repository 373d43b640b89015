/*
 * Serializable pair of a user principal name and a sAMCompatibleName for one user linked to a
 * card. MakeDeepCopy returns a new object holding the same two strings.
 */
using System.Runtime.Serialization;

namespace IxlaVio.Model
{
    [DataContract(Name = "user")]
    public class UserInfo : IMakeDeepCopy<UserInfo>
    {
        [DataMember(Name = "userPrincipalName")]
        public string UserPrincipalName { get; set; }

        [DataMember(Name = "sAMCompatibleName")]
        public string sAMCompatibleName { get; set; }

        public UserInfo()
        {
        }

        /// <summary>
        /// Copying the two string references gives an independent copy, because strings are
        /// immutable.
        /// </summary>
        private UserInfo(UserInfo copyFrom)
        {
            UserPrincipalName = copyFrom.UserPrincipalName;
            sAMCompatibleName = copyFrom.sAMCompatibleName;
        }

        public UserInfo MakeDeepCopy()
        {
            return new UserInfo(this);
        }
    }
}
