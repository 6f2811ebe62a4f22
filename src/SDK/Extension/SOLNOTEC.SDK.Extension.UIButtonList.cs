using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The options a panel list is shown with.
    /// </summary>
    public class CPLLCSDKExtensionUIListOptions
    {
        public int coverType;
    }

    /// <summary>
    /// A list of up to <c>number</c> buttons on a panel, each with its text. The panel is a
    /// device and is not driven here, so what places the list on it is not kept: the list
    /// keeps its buttons.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly string[] texts;

        public CPLLCSDKExtensionUIButtonList(object parent, int coverType, int id, string item, int number)
        {
            texts = Enumerable.Repeat(string.Empty, number).ToArray();
        }

        /// <summary>
        /// Texts past the list's number of buttons are not shown.
        /// </summary>
        public void setTexts(IList<string> buttons)
        {
            for (var i = 0; i < texts.Length; i++)
            {
                texts[i] = i < buttons.Count ? buttons[i] : string.Empty;
            }
        }
    }
}
