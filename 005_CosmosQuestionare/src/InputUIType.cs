/*
 * Lists input UI kinds: a default, plus decimal and integer keypads, each with a positive variant.
 */
namespace Cosmos.Questionare
{
    public enum InputUIType
    {
        Default,
        DecimalKeypad,
        PositiveDecimalKeypad,
        IntegerKeypad,
        PositiveIntegerKeypad
    }
}
