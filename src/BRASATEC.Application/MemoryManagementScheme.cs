/*
 * Two values, Fulltime and Partial, naming a memory management scheme to choose from.
 */
namespace BRASATEC.Application
{
    public enum MemoryManagementScheme
    {
        Fulltime,
        Partial
    }
}
