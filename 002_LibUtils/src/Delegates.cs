/*
 * Declares two callback shapes: one takes an int, one takes nothing.
 */
namespace LibUtils
{
    public delegate void ForDelegate(int i);

    public delegate void DelegateProcess();
}
