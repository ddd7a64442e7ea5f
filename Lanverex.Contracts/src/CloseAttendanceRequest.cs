/*
 * Immutable request record holding a single local DateTime, OutLocal.
 */
using System;

namespace Lanverex.Contracts;
public sealed record CloseAttendanceRequest(DateTime OutLocal);
