/*
 * Event arguments that carry a progress message and a percentage; both are set only through the
 * constructor, and the percentage defaults to 0.
 */
using System;

namespace PELVELIX
{
    public class ProgressChangedDetails : EventArgs
    {
        public string Message { get { return _message; } }

        public int Percent { get { return _percent; } }

        string _message;
        int _percent;

        public ProgressChangedDetails(string message, int percent = 0)
        {
            _message = message;
            _percent = percent;
        }
    }
}
