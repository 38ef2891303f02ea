/*
 * Keeps two running counts, of updates and of errors, in integer fields that start at zero. The
 * getters are explicit interface members, while the increment and reset methods are public.
 */
namespace SimsServiceHost.InternalServices.Implementaton
{
    internal class AutoInstallFeedbackTracker : IAutoInstallFeedbackTracker
    {
        private int _numberOfUpdates;

        private int _numberOfErrors;

        int IAutoInstallFeedbackTracker.GetNumberOfUpdates()
        {
            return _numberOfUpdates;
        }

        public void IncrementNumberOfUpdates()
        {
            _numberOfUpdates++;
        }

        /// <summary>
        /// Any int is accepted, so a negative amount lowers the count.
        /// </summary>
        public void IncrementNumberOfUpdatesByGivenAmount(int numberToBeIncrementedBy)
        {
            _numberOfUpdates += numberToBeIncrementedBy;
        }

        public void ResetNumberOfUpdates()
        {
            _numberOfUpdates = 0;
        }

        int IAutoInstallFeedbackTracker.GetNumberOfErrors()
        {
            return _numberOfErrors;
        }

        public void IncrementNumberOfErrors()
        {
            _numberOfErrors++;
        }

        /// <summary>
        /// Adds the amount exactly as given, in the same way as the update counterpart.
        /// </summary>
        public void IncrementNumberOfErrorsByGivenAmount(int numberToBeIncrementedBy)
        {
            _numberOfErrors += numberToBeIncrementedBy;
        }

        public void ResetNumberOfErrors()
        {
            _numberOfErrors = 0;
        }
    }
}
