using System.Windows.Forms;
namespace Glass
{
    #region Glass Button
    /// <summary>
    /// Specifies the button control types
    /// </summary>
    public enum ButtonTypes
    {
        /// <summary>
        /// The button acts as a push button when clicked.
        /// </summary>

        PushButton,
        /// <summary>
        /// The button acts as a toggle switch when clicked.
        /// </summary>
        Toggle
    }


    #endregion Glass Button

}
