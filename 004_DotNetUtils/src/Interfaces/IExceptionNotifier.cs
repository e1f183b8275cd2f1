/*
 * Receives an exception through a single Notify call.
 */
using System;

namespace DotNetUtils.Interfaces;

public interface IExceptionNotifier
{
	void Notify(Exception e);
}
