/*
 * Holds the settings for one viewer: the content it shows, a name and title, and a set of display
 * flags, all starting as false or empty.
 */
using System;

namespace BelraVel
{
    public class ViewerSetting
    {
        public ViewerSetting()
        {
            // A new setting carries no content until a caller assigns one, so readers must allow
            // for null.
            Content = null;
            Name = "";

            Bouncing = false;
            SystemHtml = false;
            Animated = false;
            AsRoot = false;
            WebGL = false;
            Overlay = false;
            Recycle = false;
            AutoRefresh = false;
            Title = "";
        }

        public Models.Content Content { get; set; }
        public string Name { get; set; }
        public Boolean Bouncing { get; set; }
        public Boolean SystemHtml { get; set; }
        public Boolean Animated { get; set; }
        public Boolean AsRoot { get; set; }
        public Boolean WebGL { get; set; }
        public Boolean Overlay { get; set; }
        public Boolean Recycle { get; set; }
        public Boolean AutoRefresh { get; set; }
        public string Title { get; set; }
    }
}
