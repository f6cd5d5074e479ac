/*
 * Plain data holders for captured print tickets: CaptureRecord starts with placeholder texts shown
 * before any capture, and CaptureEvent holds a recorded snapshot of those fields.
 */
using System;

namespace Weltelor.SyncAgent20 {
  internal sealed class CaptureRecord {
    public long Bytes;
    public string TicketId="Esperando captura";
    public string JobId="Sin trabajo";
    public string State="DETECTED";
    public string Preview="Imprime un ticket de SoftRestaurant hacia Weltelor Ticket Capture mini para visualizarlo aquí.";
    public DateTime CapturedAt=DateTime.Now;
  }

  internal sealed class CaptureEvent {
    public string RecordedAt;
    public string TicketId;
    public string JobId;
    public string State;
    public long Bytes;
  }
}
