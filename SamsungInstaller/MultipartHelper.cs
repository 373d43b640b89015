using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace SamsungInstaller
{
    /// <summary>
    /// Sends its parts as one multipart/form-data body, with the printer's credentials.
    /// </summary>
    class MultipartHelper
    {
        private readonly List<MimeParts> parts = new List<MimeParts>();

        public void Add(MimeParts part)
        {
            parts.Add(part);
        }

        public byte[] Upload(WebClient client, string address, string method, string username, string password)
        {
            // The boundary is the current tick count in hex after ten dashes; for example, 255
            // ticks would give "----------ff".
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            using (MemoryStream body = new MemoryStream())
            {
                foreach (MimeParts part in parts)
                {
                    // Every part is given the same boundary before its header is written.
                    part.Boundary = boundary;
                    Write(body, "--" + boundary + "\r\nContent-Disposition: " + part.ContentDisposition +
                        "\r\nContent-Type: " + part.ContentType + "\r\n\r\n");
                    part.CopyTo(body);
                    // This CRLF ends the part's data before the next delimiter, so the part's own
                    // bytes go out unchanged.
                    Write(body, "\r\n");
                }
                // The closing delimiter ends in "--". With no parts, the body is only this line.
                Write(body, "--" + boundary + "--\r\n");

                client.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=" + boundary;
                // Basic credentials are "user:password" in UTF-8, then Base64; for example, "a:b"
                // becomes "YTpi".
                client.Headers[HttpRequestHeader.Authorization] = "Basic " +
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
                // The headers set above stay on the caller's client after this call.
                return client.UploadData(address, method, body.ToArray());
            }
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// A file in a multipart/form-data body.
    /// </summary>
    class FilePart : MimeParts
    {
        private readonly Stream data;
        private readonly string contentType;

        public FilePart(Stream data, string name, string contentType)
        {
            this.data = data;
            this.contentType = contentType;
            Name = name;
        }

        public string FileName { get; set; }

        public override string ContentDisposition
        {
            // A null FileName gives filename="" because string concatenation treats null as empty.
            get { return "form-data; name=\"" + Name + "\"; filename=\"" + FileName + "\""; }
        }

        public override string ContentType
        {
            get { return contentType; }
        }

        public override void CopyTo(Stream stream)
        {
            // Copies from the stream's current position to its end. The stream is not disposed
            // here, so the caller still owns it.
            data.CopyTo(stream);
        }
    }
}
