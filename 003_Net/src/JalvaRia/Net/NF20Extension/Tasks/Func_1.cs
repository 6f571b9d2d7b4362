/*
 * Parameterless delegate that returns a covariant TResult value.
 */
using System;

namespace JalvaRia.Net.NF20Extension.Tasks;

public delegate TResult Func<out TResult>();
