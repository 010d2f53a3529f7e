namespace Cosmos.CalsaRo.Renderers.XForms.Views
{
    public enum ReturnKeyType
    {
        // Summary:
        //     Represents the standard return key.
        Default = 0,
        //
        // Summary:
        //     Represents a "next" button.
        Next = 1,
        //
        // Summary:
        //     Represents a "send" button.
        Send = 2,
        //
        // Summary:
        //     Represents a "done" button.
        Done = 3,
        //
        // Summary:
        //     Represents a "go" button.
        Go = 4,

        /// <summary>
        /// Search has no summary comment, unlike the members above it; its value, 5, follows Go.
        /// </summary>
        Search = 5
    }
}
