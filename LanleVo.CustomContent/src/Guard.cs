using BepInEx.Logging;
using Obstacles;
using System;
using System.Collections.Generic;
using Unity.Netcode;

namespace LanleVo.CustomContent;

/// Runs patch bodies so that an exception is logged instead of escaping into
/// the game's code.
internal static class Guard
{
	/// Failures already logged; each distinct one is logged once.
	private static readonly HashSet<string> Reported = new();

	internal static void Run(string system, Action body)
	{
		try
		{
			body();
		}
		catch (Exception e)
		{
			Report(system, e);
		}
	}

	/// For Harmony prefixes: on a throw, let the original method run.
	internal static bool Prefix(string system, Func<bool> body)
	{
		try
		{
			return body();
		}
		catch (Exception e)
		{
			Report(system, e);
			// True lets the original method run, so a broken prefix falls back to vanilla
			// behaviour.
			return true;
		}
	}

	/// Wraps a named-message handler so one bad payload is logged rather than thrown.
	internal static CustomMessagingManager.HandleNamedMessageDelegate Handler(
		string system, CustomMessagingManager.HandleNamedMessageDelegate handler)
	{
		return (sender, reader) =>
		{
			try
			{
				handler(sender, reader);
			}
			catch (Exception e)
			{
				Report(system, e);
			}
		};
	}

	internal static void Report(string system, Exception e)
	{
		// Keyed on system, exception type and message, so a repeated failure is logged once; stack
		// traces aren't part of the key.
		if (Reported.Add(system + "|" + e.GetType().Name + "|" + e.Message))
		{
			Plugin.Log.LogError($"{system}: {e}");
		}
	}
}
