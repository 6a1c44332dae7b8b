// Stand-in for Eto.Forms' platform classes (Eto.Platform, Eto.Mac.Platform) and Eto.Drawing,
// which no registry here serves. Every platform hands on to Windows Forms.

namespace Eto
{
    /// <summary>
    /// The platform the application's windows run on
    /// </summary>
    public class Platform
    {
        // The platform for this machine
        public static Platform Detect
        {
            get { return new Platform(); }
        }
    }
}

namespace Eto.Mac
{
    /// <summary>
    /// Eto's Mac platform, used by the Mac flow instead of Detect
    /// </summary>
    public class Platform : Eto.Platform
    {
    }
}

namespace Eto.Drawing
{
    /// <summary>
    /// A size in pixels
    /// </summary>
    public struct Size
    {
        public int Width;
        public int Height;

        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }
}
