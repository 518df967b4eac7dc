/*
 * Option type in which a value is either present (Some) or absent (None), built on List<T> so it
 * can be enumerated as a list of zero or one element. The static option factory chooses Some or
 * None by a null check. map, flatMap, filter, exists and Foreach dispatch to the subclass, which
 * either applies the supplied Function or UnitFunction or returns an empty result.
 */
using System.Collections.Generic;

using Java.Lang;

namespace Qualenix.Droid
{
    /// <summary>
    /// Single-method function object used by map, flatMap, exists and filter.
    /// </summary>
    public interface Function<L, R> {
        R apply(L param);
    }

    /// <summary>
    /// Counterpart of Function without a result, used by Foreach for side effects.
    /// </summary>
    public abstract class UnitFunction<L> {
		public abstract void apply(L param);
    } 

    public abstract class Option<T> : List<T> {
        public abstract T get();
        public abstract T getOrElse(T orElse);
        public abstract Option<T> orElse(T orElse);
        public abstract bool isDefined();
        public abstract bool exists(Function<T, bool> f);
        public abstract Option<T> filter(Function<T, bool> f);
        public abstract Option<S> map<S>(Function<T, S> f);
        public abstract Option<S> flatMap<S>(Function<T, Option<S>> f);
        public abstract void Foreach(UnitFunction<T> f);
        public abstract List<T> toList();

        public bool isEmpty() {
            return !this.isDefined();
        }

        /// <summary>
        /// Enumerates the zero or one element held by toList.
        /// </summary>
        public List<T>.Enumerator iterator() {
            return this.toList().GetEnumerator();
        }

        public static Option<S> some<S>(S s) {
            return new Some<S>(s);
        }

        public static Option<S> none<S>() {
            return new None<S>();
        }

        /// <summary>
        /// Null gives None and anything else gives Some; for example,
        /// option&lt;string&gt;(null).getOrElse("x") returns "x".
        /// </summary>
        public static Option<S> option<S>(S s) {
            if(s != null) {
                return Option<S>.some<S>(s);
            }
            else {
                return Option<S>.none<S>();
            }
        }

		public class Some<T> : Option<T> {

            private T value;

            public Some(T value) {
                this.value = value;
                // Adding the value to the underlying list gives Some a Count of one, which toList
                // and iterator rely on.
                this.Add(value);
            }

            public override T get() {
                return value;
            }

            public override T getOrElse(T orElse) {
                return this.get();
            }

            public override Option<T> orElse(T orElse) {
                return this;
            }

            public override bool isDefined() {
                return true;
            }

            public override bool exists(Function<T, bool> f) {
                // map wraps the predicate's result and get unwraps it again, so exists returns
                // exactly what f returns.
                return this.map<bool>(f).get();
            }

            public override Option<T> filter(Function<T, bool> f) {
                return exists(f) ? this : none<T>();
            }

            public override Option<S> map<S>(Function<T, S> f) {
                // The result is wrapped even when it is null, so map can yield a Some holding
                // null, unlike option.
                return some<S>(f.apply(get()));
            }

            public override Option<S> flatMap<S>(Function<T, Option<S>> f) {
                // The Option returned by f is passed on as is, so flatMap can turn a Some into a
                // None.
                return f.apply(get());
            }

            public override void Foreach(UnitFunction<T> f) {
                f.apply(get());
            }

            public override List<T> toList() {
                return this;
            }

            public override string ToString() {
                return string.Format("Some({0})", this.get().ToString());
            }
        }

        public class None<T> : Option<T> {

            public None() {
            }

            public override T get() {
                // None holds no value, so get always throws; callers use getOrElse or check
                // isDefined first.
                throw new UnsupportedOperationException("Cannot resolve value on None");
            }

            public override T getOrElse(T orElse) {
                return orElse;
            }

            public override Option<T> orElse(T orElse) {
                // Turns None into a Some holding the fallback.
                return some(orElse);
            }

            public override bool isDefined() {
                return false;
            }

            public override bool exists(Function<T, bool> f) {
                return false;
            }

            public override Option<T> filter(Function<T, bool> f) {
                return this;
            }

            public override Option<S> map<S>(Function<T, S> f) {
                return none<S>();
            }

            public override Option<S> flatMap<S>(Function<T, Option<S>> f) {
                return none<S>();
            }

            public override void Foreach(UnitFunction<T> f) {
            }

            public override List<T> toList() {
                // Returns itself as an empty list, since the constructor adds nothing.
                return this;
            }

            public override string ToString() {
                return "None";
            }
        }
    }
}
