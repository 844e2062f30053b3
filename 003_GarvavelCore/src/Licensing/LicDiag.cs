using System;
using System.Collections.Generic;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing
{
  // Throttle over the one canonical emit path (Diag.Error/NetFailure). Never redefines that path.
  // The throttle is best-effort, in-process, Ordinal.
  // Diagnostic reporting FAILS OPEN: any throw in the diag path is swallowed and activation/commit proceeds.
  public static class LicDiag
  {
    // Throttle window in whole seconds (Ordinal key). 600 = 10 minutes per distinct key.
    public const int WindowSec = 600;
    static readonly Dictionary<string, long> Last = new Dictionary<string, long>(StringComparer.Ordinal);
    static readonly object Gate = new object();

    public static void Err(string command, string stage, DiagReason reason, Exception ex = null)
    {
      // The key joins command, stage and reason code, so the same failure from another stage still
      // reports.
      try { if (Throttled(command + ":" + stage + ":" + reason.Code())) return; Diag.Error(command, stage, reason, ex); }
      catch { /* fail-open: diag must never block activation/commit */ }
    }

    public static void Net(string target, DiagReason reason, int httpStatus)
    {
      // The HTTP status is part of the key, so a 404 and a 503 on one target throttle separately.
      try { if (Throttled("net:" + target + ":" + reason.Code() + ":" + httpStatus)) return; Diag.NetFailure(target, reason, httpStatus); }
      catch { /* fail-open */ }
    }

    // Report leaf for Check() reasons; the gate decision is NOT touched.
    // no_store / no_subscription are the baseline "not activated" state — NOT failure signals — so they are never reported (kept off the
    // errors log). All other non-ok reasons are bucketed to the closed DiagReason taxonomy by FromToken (unmapped -> unknown).
    public static void Check(string stage, string reason)
    {
      try
      {
        // Null, empty, ok and the two baseline not-activated tokens return before any report.
        if (string.IsNullOrEmpty(reason) || reason == "ok" || reason == "no_store" || reason == "no_subscription") return;
        Err("licence_check", stage, FromToken(reason));
      }
      catch { /* fail-open */ }
    }

    // Map a raw reason token to the closed DiagReason. unmapped => unknown (never invent detail).
    public static DiagReason FromToken(string token)
    {
      try
      {
        // revoked is mapped by hand ahead of the generic parse.
        if (token == "revoked") return DiagReason.soft_landing;
        DiagReason r;
        // Enum.TryParse alone would also accept numeric strings; the IsKnown check guards that.
        if (DiagReasonExt.IsKnown(token) && Enum.TryParse(token, out r)) return r;
      }
      catch { /* fail-open */ }
      return DiagReason.unknown;
    }

    // http_4xx vs http_5xx only (>=500 is server class, everything below is client class). Never a raw status in reason.
    public static DiagReason HttpClass(int status) { return status >= 500 ? DiagReason.http_5xx : DiagReason.http_4xx; }

    // Maps a transport failure to its DiagReason.
    public static DiagReason FromWebStatus(System.Net.WebExceptionStatus s)
    {
      switch (s)
      {
        case System.Net.WebExceptionStatus.NameResolutionFailure: return DiagReason.transport_dns;
        case System.Net.WebExceptionStatus.Timeout: return DiagReason.transport_timeout;
        case System.Net.WebExceptionStatus.TrustFailure:
        case System.Net.WebExceptionStatus.SecureChannelFailure: return DiagReason.transport_tls;
        case System.Net.WebExceptionStatus.ProxyNameResolutionFailure: return DiagReason.transport_proxy;
        default: return DiagReason.transport_other;
      }
    }

    static bool Throttled(string key)
    {
      // Whole seconds since year 1; only differences are used, so the epoch does not matter.
      long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
      lock (Gate)
      {
        long prev;
        if (Last.TryGetValue(key, out prev) && (now - prev) < WindowSec) return true;
        // Past 256 keys the whole map is dropped, which may let recent keys report again early;
        // memory stays bounded.
        if (Last.Count > 256) Last.Clear();
        Last[key] = now;
        return false;
      }
    }
  }
}
