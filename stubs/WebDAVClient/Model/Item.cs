// Stand-in for the WebDAVClient package, which NuGet does not serve: see Client.cs.
namespace WebDAVClient.Model
{
    /// <summary>A file or folder on the WebDAV server, as a PROPFIND answer describes it.</summary>
    public class Item
    {
        public string Href { get; set; }

        public string DisplayName { get; set; }

        public bool IsCollection { get; set; }
    }
}
