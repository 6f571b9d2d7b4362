/*
 * Holds a Func<T> on an AsyncAction built with no work; Evaluate stores the function's value in
 * Result, or default(T) when the function is null.
 */
using JalvaRia.Net.NF20Extension.Tasks;

internal class AsyncFunc<T> : AsyncAction {
    private readonly Func<T> func;
    private T result;

    public AsyncFunc(Func<T> func)
        : base(null) {
        this.func = func;
    }

    public T Result {
        get { return result; }
        set { result = value; }
    }


    public void Evaluate() {
        if (func == null) {
            Result = default(T);
            return;
        }
        Result = func();
    }
}
