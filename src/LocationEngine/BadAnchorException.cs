using System;

namespace LocationEngine
{
    // exception thrown when data for one anchor is added to another anchor's data
    internal class BadAnchorException : ArgumentException
    {
        /// <summary>
        /// a is the sample's anchor and b is the expected one. Both must be non-null, because their
        /// anchor_id is read to build the message.
        /// </summary>
        public BadAnchorException(Anchor a, Anchor b)
            : base( String.Format(
                "Trying to add data for different anchor {0} with id {1}, which is different from the one we expect {2}, with id {3}",
                a, a.anchor_id, b, b.anchor_id)
            ) // end base ctor
        {
        } // end exception 
    } // end class BadAnchorException
} // end namespace LocationEngine
