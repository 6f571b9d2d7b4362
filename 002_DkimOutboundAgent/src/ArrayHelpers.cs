/// <summary>
/// Linear-scan helpers over plain arrays. Contains compares with the default equality comparer.
/// Find returns the first match from the front and FindLast the first match from the back. Both
/// return default(T) when nothing matches, so a null or zero result can't be told apart from a
/// matching default element. FindAll copies every match into a new array, which is empty when
/// nothing matches.
/// </summary>
internal class ArrayHelpers
{
    public static bool Contains<T>(T[] array, T value)
    {
        // Throws on a null array; the default comparer takes null elements and values.
        for (int i = 0; i < array.Length; i++)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(array[i], value))
            {
                return true;
            }
        }

        return false;
    }

    public static T Find<T>(T[] array, System.Predicate<T> match)
    {
        for (int i = 0; i < array.Length; i++)
        {
            if (match(array[i]))
            {
                return array[i];
            }
        }

        return default(T);
    }

    public static T FindLast<T>(T[] array, System.Predicate<T> match)
    {
        for (int i = array.Length - 1; i >= 0; i--)
        {
            if (match(array[i]))
            {
                return array[i];
            }
        }

        return default(T);
    }

    public static T[] FindAll<T>(T[] array, System.Predicate<T> match)
    {
        System.Collections.Generic.List<T> result = new System.Collections.Generic.List<T>();

        // The result lists matches in their order in the input array.
        for (int i = 0; i < array.Length; i++)
        {
            if (match(array[i]))
            {
                result.Add(array[i]);
            }
        }

        return result.ToArray();
    }
}
