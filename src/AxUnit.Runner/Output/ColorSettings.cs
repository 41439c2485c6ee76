/*
 * Holds the five colors the human-readable output paints its text with; each is settable, and the
 * constructor fills in defaults so a new instance can be used without further setup.
 */
using System.Drawing;

namespace AxUnit.Runner.Output
{
    public class ColorSettings
    {
        public Color OkColor { get; set; }
        public Color ErrorColor { get; set; }
        public Color DefaultColor { get; set; }

        public Color InfoColor { get; set; }

        public Color MessageColor { get; set; }

        public ColorSettings()
        {
            this.OkColor = Color.LightGreen;
            this.ErrorColor = Color.OrangeRed;
            this.DefaultColor = Color.LightGray;
            this.InfoColor = Color.LightBlue;
            this.MessageColor = Color.HotPink;
        }
    }
}
