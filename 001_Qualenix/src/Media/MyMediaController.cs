using Android.Content;
using Android.Widget;

namespace Qualenix.Media
{
    /// <summary>
    /// The playback controls of the video player.
    /// </summary>
    public class MyMediaController : MediaController
    {
        public MyMediaController(Context pContext) : base(pContext)
        {
        }
    }
}
