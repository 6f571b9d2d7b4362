/*
 * Void delegate that takes one contravariant argument, named task.
 */
using System;

namespace JalvaRia.Net.NF20Extension.Tasks
{
	public delegate void Action<in T>(T task);
}
