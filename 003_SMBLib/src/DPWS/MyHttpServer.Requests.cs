using System.IO;
using System.Threading.Tasks;

namespace SMBLib.DPWS
{
    /// <summary>
    /// The request half of MyHttpServer: every request (GET and HEAD, or another method with its body) reaches the
    /// virtual handler, which subclasses override; here it answers 404.
    /// </summary>
    public partial class MyHttpServer
    {
        internal virtual Task HandleRequestAsync(MyHttpClient pRequest, MemoryStream pContent)
        {
            return pRequest.WriteFailure();
        }

        Task HandleRequestAsync(Internal.HttpProcessor pProcessor, MemoryStream pContent)
        {
            return HandleRequestAsync(pProcessor.Client, pContent);
        }
    }
}
