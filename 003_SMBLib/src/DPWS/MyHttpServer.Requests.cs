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
        internal Task 륍(MyHttpClient pRequest)
        {
            return 륍(pRequest, null);
        }

        internal Task 릌(MyHttpClient pRequest, MemoryStream pContent)
        {
            return 륍(pRequest, pContent);
        }

        internal virtual Task 륍(MyHttpClient pRequest, MemoryStream pContent)
        {
            return pRequest.뤟();
        }

        Task HandleRequestAsync(Internal.HttpProcessor pProcessor, MemoryStream pContent)
        {
            return 륍(pProcessor.Client, pContent);
        }
    }
}
