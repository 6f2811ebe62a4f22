using System;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list in which at most one button is selected.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private readonly bool[] selected;

        public CPLLCSDKExtensionUIListInterlock(object parent, int coverType, int id, string item, int number)
            : base(parent, coverType, id, item, number)
        {
            selected = new bool[number];
        }

        /// <summary>
        /// The selected button's text, empty when none is.
        /// </summary>
        public string Current
        {
            get
            {
                var index = Array.IndexOf(selected, true);
                return index < 0 ? string.Empty : texts[index];
            }
        }

        /// <summary>
        /// Selects the button whose text is the mode and clears the others.
        /// </summary>
        public void setMode(string mode)
        {
            for (var i = 0; i < selected.Length; i++)
            {
                selected[i] = !string.IsNullOrEmpty(texts[i]) && texts[i] == mode;
            }
        }
    }
}
