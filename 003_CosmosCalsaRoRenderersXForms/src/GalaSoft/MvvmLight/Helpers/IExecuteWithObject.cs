/*
 * Callable that takes an untyped parameter and exposes its target and a deletion mark.
 */
namespace GalaSoft.MvvmLight.Helpers
{
    public interface IExecuteWithObject
    {
        object Target { get; }
        void ExecuteWithObject(object parameter);
        void MarkForDeletion();
    }
}
