/*
 * Callable that takes an untyped parameter and returns an untyped result.
 */
namespace GalaSoft.MvvmLight.Helpers
{
    public interface IExecuteWithObjectAndResult
    {
        object ExecuteWithObject(object parameter);
    }
}
