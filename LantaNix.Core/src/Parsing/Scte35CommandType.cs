/*
 * Names SCTE-35 splice command type byte values as enum members.
 */
namespace LantaNix.Core.Parsing;

public enum Scte35CommandType
{
  SpliceNull = 0x00,
  SpliceInsert = 0x05,
  TimeSignal = 0x06,
  BandwidthReservation = 0x07,
  Unknown = 0xFF
}
