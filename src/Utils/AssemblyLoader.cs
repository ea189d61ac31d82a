/*
 * Loads assembly images from bytes, a file or a URL into the load context that holds the running
 * assembly, so loaded code resolves types against that same context. Every path ends in
 * LoadFromStream, which returns null when that context can't be found.
 */
using System.Net.Http;
using System.Reflection;
using System.Runtime.Loader;

namespace Utils;

public class AssemblyLoader
{
  public static Assembly LoadFromBytes(byte[] bytes)
  {
    var stream = new MemoryStream(bytes);
    return LoadFromStream(stream);
  }

  public static Assembly LoadFromPath(string path)
  {
    var bytes = File.ReadAllBytes(path);
    return LoadFromBytes(bytes);
  }

  public static Assembly LoadFromAddress(string address)
  {
    // Blocks on the download, and disposes the client and the stream once the assembly is loaded.
    using (var httpClient = new HttpClient())
    using (var stream = httpClient.GetAsync(address).Result.Content.ReadAsStream())
      return LoadFromStream(stream);
  }

  public static Assembly? LoadFromStream(Stream stream)
  {
    return AssemblyLoadContext.GetLoadContext(Assembly.GetExecutingAssembly())?.LoadFromStream(stream);
  }
}
