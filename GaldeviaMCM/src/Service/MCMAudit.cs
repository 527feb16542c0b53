/*
 * Declares a public class with no fields and a constructor that does nothing.
 */
namespace Galdevia.MCM.Service
{
    public class MCMAudit
    {
        public MCMAudit()
        {
        }
    }
}
