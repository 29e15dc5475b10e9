using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WayfarerRecall;

/// <summary>
/// Diagnostics for arrival protection. Counters last from BeginArrivalProtection to
/// EndArrivalProtection and are only logged when enabled.
/// </summary>
internal static class ArrivalDiagnostics
{
    private static ManualLogSource _logger;
    private static ConfigEntry<bool> _enabled;
    private static int _arrivalBlockedDamageCount;
    private static bool _arrivalTeleportCompleteLogged;

    public static void Initialize(ManualLogSource logger, ConfigEntry<bool> enabled)
    {
        _logger = logger;
        _enabled = enabled;
    }

    public static void BeginArrivalProtection()
    {
        // Reset per arrival so counts and the once-only teleport message do not carry over. The
        // 30-second figure is message text only here.
        _arrivalBlockedDamageCount = 0;
        _arrivalTeleportCompleteLogged = false;
        Log("Arrival protection started. Hard failsafe: 30 seconds.");
    }

    public static void EndArrivalProtection(string reason)
    {
        Log($"Arrival protection ended: {reason}. Blocked damage events: {_arrivalBlockedDamageCount}.");
        _arrivalBlockedDamageCount = 0;
        _arrivalTeleportCompleteLogged = false;
    }

    public static void NativeTeleportFinished()
    {
        // Logged once per arrival; Begin and End clear the flag.
        if (_arrivalTeleportCompleteLogged)
        {
            return;
        }

        _arrivalTeleportCompleteLogged = true;
        Log("Native teleport state finished. Waiting for loading/control readiness.");
    }

    public static void ArrivalHandoffStarted(bool blocking, bool dodging)
    {
        Log("Loading/control readiness reached. Defensive handoff protection started for up to 5 seconds.");
        if (blocking)
        {
            Log("Block was already held when the handoff began. It will not end protection until released and pressed again.");
        }

        if (dodging)
        {
            Log("Dodge was already active when the handoff began. It will not end protection until a new dodge begins.");
        }
    }

    public static void HeldBlockReleased()
    {
        Log("Previously held Block was released. A new accepted Block can now end arrival protection.");
    }

    public static void PreviousDodgeEnded()
    {
        Log("Previous dodge state ended. A new accepted Dodge can now end arrival protection.");
    }

    public static void RecordBlockedDamage(string source)
    {
        // Every event is counted even with logging off. Only the first is logged to avoid spam,
        // and the total is reported when protection ends.
        _arrivalBlockedDamageCount++;
        if (_arrivalBlockedDamageCount == 1)
        {
            Log($"Arrival protection blocked incoming damage ({source}).");
        }
    }

    private static void Log(string message)
    {
        // Messages are dropped until Initialize supplies a logger and an enabled entry set to
        // true.
        if (_enabled?.Value != true || _logger == null)
        {
            return;
        }

        _logger.LogInfo($"[Diagnostics] {message}");
    }
}
