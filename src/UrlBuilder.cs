/*
 * Assembles a URL string from an https flag, a host name, a list of path segments and a query
 * dictionary. A host passed in loses any leading http or https scheme and its surrounding slashes,
 * and the constructors that take a host use that scheme to set UseHttps. Path segments come from
 * the Path setter, which splits on slashes, or from Append. ToString writes the parts in order:
 * scheme, host, each segment, then the query.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace BrisaFen.Editor.Web {
  public class UrlBuilder {
    private List<string> _paths = new List<string>();
    private string _hostName;
    private Dictionary<string, string> _parameters;
    
    /// <summary>
    /// Use secure https in the resulting URL.
    /// </summary>
    public bool UseHttps { get; set; }
    
    public string HostName {
      get => _hostName;
      // The setter strips any scheme prefix but discards whether it was https, so assigning here
      // never changes UseHttps.
      set => _hostName = CleanHostName(value, out var _);
    }

    /// <summary>
    /// The Path to appear at the end of the URL.
    /// Forward slashes can be used and will be interpretted as their own.
    /// </summary>
    public string Path {
      get => string.Join("/", _paths.ToArray());
      // Outer slashes are trimmed before splitting, so "/a/b/" is stored as the two segments "a"
      // and "b", and an empty path as no segment at all.
      set => _paths = (value ?? string.Empty).Trim('/').Split('/')
        .SkipWhile(string.IsNullOrEmpty).ToList();
    }
    
    public Dictionary<string, string> Parameters {
      get {
        // Created on first read, so callers can add entries without assigning a dictionary first.
        if (_parameters == null)
          _parameters = new Dictionary<string, string>();
        return _parameters;
      }
      set => _parameters = value;
    }

    public UrlBuilder() {
      UseHttps = true;
      HostName = string.Empty;
    }

    public UrlBuilder(UrlBuilder other) {
      UseHttps = other.UseHttps;
      HostName = other.HostName;
      // Copies the dictionary, so later parameter changes on one builder do not show up in the
      // other.
      Parameters = new Dictionary<string, string>(other.Parameters);
      Path = other.Path;
    }

    public UrlBuilder(string hostName) {
      UseHttps = true;
      // A host given without a scheme counts as not https, so new UrlBuilder("host") produces an
      // http URL.
      HostName = CleanHostName(hostName, out var usesHttps);
      if (!usesHttps)
        UseHttps = false;
    }

    public UrlBuilder(string hostName, string path) {
      UseHttps = true;
      HostName = CleanHostName(hostName, out var usesHttps);
      if (!usesHttps)
        UseHttps = false;
      Path = path;
    }

    /// <summary>
    /// Only outer slashes are removed, so "x/y" is kept as one entry that still prints as two path
    /// levels. Empty input adds nothing. Returns this so calls can be chained.
    /// </summary>
    public UrlBuilder Append(string path) {
      path = CleanUrl(path);
      if (!string.IsNullOrEmpty(path))
        _paths.Add(path);
      return this;
    }

    public override string ToString() {
      var stringBuilder = new StringBuilder();
      stringBuilder
        .Append(UseHttps ? "https://" : "http://")
        .Append(HostName);

      if (_paths.Count > 0) {
        for (var idx = 0; idx < _paths.Count; ++idx) {
          stringBuilder.Append("/").Append(_paths[idx]);
        }
      }

      // Pairs are written as key=value, joined by "&", in the dictionary's enumeration order, with
      // keys and values inserted as given.
      if (Parameters != null && Parameters.Count > 0) {
        stringBuilder.Append("?");
        var nameAppendCount = 0;
        foreach (var kvp in Parameters) {
          if (nameAppendCount > 0)
            stringBuilder.Append("&");
          stringBuilder.Append(kvp.Key).Append("=").Append(kvp.Value);
          ++nameAppendCount;
        }
      }

      return stringBuilder.ToString();
    }

    private string CleanHostName(string url, out bool usesHttps) {
      usesHttps = false;
      if (url.StartsWith(
        "https://",
        System.StringComparison.OrdinalIgnoreCase)) {
        url = url.Substring("https://".Length);
        usesHttps = true;
      } else if (url.StartsWith(
        "http://",
        System.StringComparison.OrdinalIgnoreCase)) {
        url = url.Substring("http://".Length);
      }

      return CleanUrl(url);
    }

    private string CleanUrl(string url) => (url ?? string.Empty).Trim('/');
  }
}
