/*
 * Plain data holder pairing two public integer fields, no behavior.
 */
namespace GarriRa
{
    public class ValueSet
    {
        public int theValue;
        public int pos;
    }
}
