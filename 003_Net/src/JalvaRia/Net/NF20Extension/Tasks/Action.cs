/*
 * Parameterless void delegate declared alongside this namespace's Func and Action<T>.
 */
using System;

namespace JalvaRia.Net.NF20Extension.Tasks;

public delegate void Action();
