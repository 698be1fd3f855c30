/*
 * Exception type for magic resource failures, with an optional inner cause.
 */
using System;

namespace CradleLoader.Magic.Runtime
{
	public sealed class MagicResourceException : Exception
	{
		public MagicResourceException(string message, Exception inner = null)
			: base(message, inner)
		{
		}
	}
}
