/*
 * Distinguishes a successful login from a failed one and from an error.
 */
namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public enum LoginResult
    {
        Ok = 0,
        Failed = 1,
        Error = 2
    }
}
