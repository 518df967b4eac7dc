using Xamarin.Forms;

namespace Qualenix
{
    /// <summary>
    /// This class defines a single item in the home page menu.
    /// </summary>
    public class HomeItem
    {
        /// <summary>
        /// The id of the item (unique).
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The name of the item.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The font awesome glyph associated with the item.
        /// </summary>
        public string Glyph { get; set; }

        /// <summary>
        /// The font awesome glyph's color.
        /// </summary>
        public Color GlyphColor { get; set; }

        /// <summary>
        /// Additional content to display below the name (can be null).
        /// </summary>
        public string Extra { get; set; }
    }
}
