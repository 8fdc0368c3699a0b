using System;

namespace RP6FlashLibrary
{
    /// <summary>
    /// A fault of the HEX file or of the board while uploading
    /// </summary>
    public class RP6Exception : Exception
    {
        public RP6Exception(string errorMessage) : base(errorMessage)
        {
        }

        public string ErrorMessage
        {
            get { return Message; }
        }
    }
}
