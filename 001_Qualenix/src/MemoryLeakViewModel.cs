/*
 * Declares a view model with no members of its own beyond its base class.
 */
namespace Qualenix
{
    public class MemoryLeakViewModel : BaseViewModel
    {
        

        public MemoryLeakViewModel()
        {
        }
    }
}
