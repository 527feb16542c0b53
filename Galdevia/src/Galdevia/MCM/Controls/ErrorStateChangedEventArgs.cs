/*
 * Carries one flag with an error-state change event; it is set once through the constructor and
 * can only be read afterwards.
 */
using System;

namespace Galdevia.MCM.Controls
{
    public class ErrorStateChangedEventArgs : EventArgs
    {
        private bool isCorrect;

        /// <summary>
        /// Indicates whether the control's content is correct
        /// </summary>
        public bool IsCorrect
        {
            get
            {
                return isCorrect;
            }
        }

        /// <summary>
        /// The flag is stored only here and has no setter, so handlers cannot change it.
        /// </summary>
        public ErrorStateChangedEventArgs(bool isCorrect)
        {
            this.isCorrect = isCorrect;
        }
    }
}
