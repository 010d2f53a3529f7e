/*
 * Declares an empty class; it has no fields, properties or methods.
 */
namespace Cosmos.Questionare
{
    public class AvailableResourceTypesSection
    {

    }
}
