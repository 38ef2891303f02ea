/*
 * Keeps two separate counters, updates and errors; each can be read, raised by one or by a given
 * amount, and reset.
 */
namespace SimsServiceHost.InternalServices
{
    internal interface IAutoInstallFeedbackTracker
    {
        int GetNumberOfUpdates();

        void IncrementNumberOfUpdates();

        void IncrementNumberOfUpdatesByGivenAmount(int numberToBeIncrementedBy);

        void ResetNumberOfUpdates();

        int GetNumberOfErrors();

        void IncrementNumberOfErrors();

        void IncrementNumberOfErrorsByGivenAmount(int numberToBeIncrementedBy);

        void ResetNumberOfErrors();
    }
}
