/*
 * The button lists that an extension shows: a list of number buttons for one item, and an
 * interlock list of which one mode is current at a time.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner Owner;
        protected readonly int CoverType;
        protected readonly int Size;
        protected readonly string Item;
        protected readonly int Number;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, int coverType, int size, string item, int number)
        {
            Owner = owner;
            CoverType = coverType;
            Size = size;
            Item = item;
            Number = number;
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private volatile string dCurrent;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, int coverType, int size, string item, int number)
            : base(owner, coverType, size, item, number)
        {
        }

        /// <summary>
        /// The current mode; null before any.
        /// </summary>
        public string Current => dCurrent;

        public void setMode(string mode) => dCurrent = mode;
    }
}
