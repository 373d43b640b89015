// Plain stand-in for the printer's web administration page: takes the application uploads
// (multipart/form-data POSTs under /era/applications) with the printer's user name and
// password, and stores each uploaded file part in a folder.
//   printer.exe ADDRESS PORT USERNAME PASSWORD FOLDER
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.WriteLine("usage: printer.exe ADDRESS PORT USERNAME PASSWORD FOLDER");
            return 1;
        }
        string credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2] + ":" + args[3]));
        Directory.CreateDirectory(args[4]);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://" + args[0] + ":" + args[1] + "/");
        listener.Start();
        Console.WriteLine("listening on http://" + args[0] + ":" + args[1] + "/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerRequest request = context.Request;
            byte[] body;
            using (MemoryStream ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            int status = 200;
            if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.StartsWith("/era/applications"))
                status = 404;
            else if (request.Headers["Authorization"] != credentials)
            {
                status = 401;
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"printer\"");
            }
            else
            {
                foreach (Tuple<string, byte[]> file in FileParts(body, request.ContentType))
                {
                    File.WriteAllBytes(Path.Combine(args[4], Path.GetFileName(file.Item1)), file.Item2);
                    Console.WriteLine("stored " + file.Item1 + " (" + file.Item2.Length + " bytes) from " + request.Url.PathAndQuery);
                }
            }
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + status);
            context.Response.StatusCode = status;
            context.Response.Close();
        }
    }

    /// <summary>The parts of a multipart/form-data body that carry a filename.</summary>
    static System.Collections.Generic.IEnumerable<Tuple<string, byte[]>> FileParts(byte[] body, string contentType)
    {
        string boundary = (contentType ?? "").Split(';').Select(p => p.Trim())
            .Where(p => p.StartsWith("boundary=")).Select(p => p.Substring(9).Trim('"')).FirstOrDefault();
        if (boundary == null)
            yield break;
        byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        int start = IndexOf(body, delimiter, 0);
        while (start >= 0)
        {
            int headersStart = start + delimiter.Length + 2;
            int next = IndexOf(body, delimiter, headersStart);
            if (next < 0)
                yield break;
            int headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headersStart);
            string headers = Encoding.UTF8.GetString(body, headersStart, headersEnd - headersStart);
            int name = headers.IndexOf("filename=\"");
            if (name >= 0)
            {
                string fileName = headers.Substring(name + 10, headers.IndexOf('"', name + 10) - name - 10);
                int contentStart = headersEnd + 4;
                yield return Tuple.Create(fileName, body.Skip(contentStart).Take(next - 2 - contentStart).ToArray());
            }
            start = next;
        }
    }

    static int IndexOf(byte[] data, byte[] pattern, int from)
    {
        for (int i = from; i <= data.Length - pattern.Length; i++)
        {
            int j = 0;
            while (j < pattern.Length && data[i + j] == pattern[j])
                j++;
            if (j == pattern.Length)
                return i;
        }
        return -1;
    }
}
