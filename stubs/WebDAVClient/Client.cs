// Stand-in for the WebDAVClient package, which NuGet does not serve: a small WebDAV client over
// HTTP (PROPFIND, MKCOL, PUT, GET, DELETE) holding only the members that ObroVia's
// CalravanManager calls. Paths may be written with '\' or '/'.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using WebDAVClient.Helpers;
using WebDAVClient.Model;

namespace WebDAVClient
{
    /// <summary>A WebDAV client authenticated by HTTP Basic.</summary>
    public class Client
    {
        private static readonly XNamespace Dav = "DAV:";
        private readonly HttpClient _http = new HttpClient();

        public Client(NetworkCredential credential)
        {
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password)));
        }

        /// <summary>Base URL of the server, such as http://127.0.0.1:8080/.</summary>
        public string Server { get; set; }

        /// <summary>The folder itself (PROPFIND Depth 0); throws WebDAVException when the server refuses.</summary>
        public async Task<Item> GetFolder(string path)
        {
            return (await Propfind(BuildUri(path, true), 0)).FirstOrDefault();
        }

        /// <summary>The children of a folder (PROPFIND), without the folder itself.</summary>
        public async Task<IEnumerable<Item>> List(string path, int depth = 1)
        {
            var uri = BuildUri(path, true);
            var self = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
            return (await Propfind(uri, depth)).Where(i => Uri.UnescapeDataString(new Uri(uri, i.Href).AbsolutePath).TrimEnd('/') != self).ToList();
        }

        /// <summary>Creates the folder name under parent (MKCOL); true when the server created it.</summary>
        public async Task<bool> CreateDir(string parent, string name)
        {
            using (var response = await Send(new HttpMethod("MKCOL"), BuildUri(parent + "/" + name, true), null))
            {
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>Stores the stream as folder/name (PUT) and closes it; true when the server stored it.</summary>
        public async Task<bool> Upload(string folder, Stream stream, string name)
        {
            using (var response = await Send(HttpMethod.Put, BuildUri(folder + "/" + name, false), new StreamContent(stream)))
            {
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>The content of a file (GET).</summary>
        public async Task<Stream> Download(string path)
        {
            using (var response = await Ensure(HttpMethod.Get, BuildUri(path, false), null))
            {
                return new MemoryStream(await response.Content.ReadAsByteArrayAsync());
            }
        }

        public async Task DeleteFile(string path)
        {
            (await Ensure(HttpMethod.Delete, BuildUri(path, false), null)).Dispose();
        }

        public async Task DeleteFolder(string path)
        {
            (await Ensure(HttpMethod.Delete, BuildUri(path, true), null)).Dispose();
        }

        private async Task<List<Item>> Propfind(Uri uri, int depth)
        {
            var body = new StringContent("<?xml version=\"1.0\" encoding=\"utf-8\"?><propfind xmlns=\"DAV:\"><allprop/></propfind>", Encoding.UTF8, "application/xml");
            using (var response = await Ensure(new HttpMethod("PROPFIND"), uri, body, depth.ToString()))
            {
                var answer = XDocument.Parse(await response.Content.ReadAsStringAsync());
                return answer.Descendants(Dav + "response").Select(r =>
                {
                    var href = r.Element(Dav + "href").Value;
                    var name = r.Descendants(Dav + "displayname").Select(d => d.Value).FirstOrDefault();
                    return new Item
                    {
                        Href = href,
                        DisplayName = string.IsNullOrEmpty(name) ? Uri.UnescapeDataString(href.TrimEnd('/').Split('/').Last()) : name,
                        IsCollection = r.Descendants(Dav + "collection").Any()
                    };
                }).ToList();
            }
        }

        private async Task<HttpResponseMessage> Ensure(HttpMethod method, Uri uri, HttpContent content, string depth = null)
        {
            var response = await Send(method, uri, content, depth);
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
                throw new WebDAVException(method.Method, uri.ToString(), response.StatusCode);
            }
            return response;
        }

        private async Task<HttpResponseMessage> Send(HttpMethod method, Uri uri, HttpContent content, string depth = null)
        {
            using (var request = new HttpRequestMessage(method, uri) { Content = content })
            {
                if (depth != null)
                {
                    request.Headers.Add("Depth", depth);
                }
                return await _http.SendAsync(request);
            }
        }

        private Uri BuildUri(string path, bool folder)
        {
            var segments = (path ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString);
            var relative = string.Join("/", segments);
            return new Uri(Server.TrimEnd('/') + "/" + relative + (folder && relative.Length > 0 ? "/" : ""));
        }
    }
}
