/*
 * Adds extension accessors on the five-item request tuple, so callers read its request, data
 * bytes, action and two integer slots by name rather than as Item1 to Item5, with no extra logic.
 */
using System;
using ZalvaniaManager.ControlInterface;

namespace AMService;

#pragma warning disable CS8618
public static class RequestTupleInstance_
{
    // ReSharper disable once InconsistentNaming
    public static TRequest Request(this Tuple<TRequest, byte[], RequestAction, int, int> requestTuple) => requestTuple.Item1;
    public static byte[] Data(this Tuple<TRequest, byte[], RequestAction, int, int> requestTuple) => requestTuple.Item2;
    public static RequestAction Action(this Tuple<TRequest, byte[], RequestAction, int, int> requestTuple) => requestTuple.Item3;
    public static int Index1(this Tuple<TRequest, byte[], RequestAction, int, int> requestTuple) => requestTuple.Item4;
    public static int Index2(this Tuple<TRequest, byte[], RequestAction, int, int> requestTuple) => requestTuple.Item5;
}
