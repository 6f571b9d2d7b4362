using System;
using System.Collections.Generic;
using System.Linq;

internal class ArrayUtils {

    /// <summary>
    /// Determines if the element appears in the array.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array">Array to get the element from</param>
    /// <param name="element">element to find</param>
    /// <returns>True if the element is found, false otherwise</returns>
    public static bool Contains<T>(T[] array, T element) {
        for (int i = 0; i < array.Length; i++) {
            // The default comparer takes null elements and values without throwing.
            if (EqualityComparer<T>.Default.Equals(array[i], element))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Finds the first element or default value based on a predicate.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array">Array of elements to check</param>
    /// <param name="predicate">Check to perform</param>
    /// <returns>First element found or default value</returns>
    public static T Find<T>(T[] array, Predicate<T> predicate) {
        for (int i = 0; i < array.Length; i++) {
            if (predicate(array[i]))
                return array[i];
        }
        // When nothing matches this is the same value as a stored default, so a null or zero
        // result does not prove there was no match.
        return default(T);
    }

    /// <summary>
    /// Finds the last element or default value based on a predicate.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array">Array of elements to check</param>
    /// <param name="predicate">Check to perform</param>
    /// <returns>Last element found or default value</returns>
    public static T FindLast<T>(T[] array, Predicate<T> predicate) {
        for (int i = array.Length - 1; i >= 0; i--) {
            if (predicate(array[i])) { return array[i]; }
        }
        return default(T);
    }

    /// <summary>
    /// Finds all elements that match a predicate.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array">Array to find elements in</param>
    /// <param name="predicate">Check to perform based on a predicate</param>
    /// <returns>Array of elements found</returns>
    public static T[] FindAll<T>(T[] array, Predicate<T> predicate) {
        List<T> list = new List<T>();
        // The result lists the matches in array order.
        for (int i = 0; i < array.Length; i++) {
            if (predicate(array[i])) {
                list.Add(array[i]);
            }
        }
        return list.ToArray();
    }
}
