namespace Qualenix.Droid
{
    public interface Function<T, S>
    {
        S apply(T x);
    }

    public interface UnitFunction<T>
    {
        void apply(T x);
    }
}
