namespace CanOpenCSharp.Properties
{
    /// <summary>
    /// The images of the viewer form's buttons. Their pictures are not here: each is a blank
    /// placeholder of the button's size.
    /// </summary>
    internal class Resources
    {
        internal static System.Drawing.Bitmap refresh
        {
            get { return new System.Drawing.Bitmap(20, 20); }
        }

        internal static System.Drawing.Bitmap magnifier
        {
            get { return new System.Drawing.Bitmap(20, 20); }
        }
    }
}
