/*
 * Compacts a triangle submesh's indices into a dense local vertex range, and schedules periodic
 * audits per scene. The clock keeps state across calls: a scene change resets the schedule,
 * TryStart gates each audit, and SheetAdded can pull the next one earlier.
 */
using System;
using System.Collections.Generic;

namespace Ryverheim;

internal static class WaterfallSheetData
{
	internal static (int[] Vertices, int[] Triangles) SelectCore(int vertexCount, int[] core)
	{
		if (core.Length == 0 || core.Length % 3 != 0)
			throw new ArgumentException("Expected a non-empty triangle submesh.", nameof(core));
		List<int> vertices = [];
		int[] local = new int[core.Length];
		Dictionary<int, int> map = [];
		// Vertices are numbered in first-seen order; e.g. core [7,3,9,9,3,5] yields vertices
		// [7,3,9,5] and triangles [0,1,2,2,1,3].
		for (int index = 0; index < core.Length; ++index)
		{
			int original = core[index];
			if (original < 0 || original >= vertexCount)
				throw new ArgumentException("Core triangle index is outside the vertex buffer.", nameof(core));
			if (!map.TryGetValue(original, out int translated))
			{
				translated = vertices.Count;
				map.Add(original, translated);
				vertices.Add(original);
			}
			local[index] = translated;
		}
		return (vertices.ToArray(), local);
	}
}

internal sealed class WaterfallAuditClock
{
	private readonly double interval;

	private int? sceneHandle;
	private double nextAuditAt;
	private double lastAuditAt = double.NegativeInfinity;

	internal WaterfallAuditClock(double interval = 120.0) => this.interval = interval;

	/// <summary>
	/// Only moves the audit earlier, to no sooner than 2 s from now and 15 s after the last one:
	/// last at 100, next at 220, added at 105 gives 115.
	/// </summary>
	internal void SheetAdded(double now) =>
		nextAuditAt = Math.Min(nextAuditAt, Math.Max(now + 2.0, lastAuditAt + 15.0));

	internal bool TryStart(int scene, double now, bool hasPlayer)
	{
		if (sceneHandle != scene)
		{
			sceneHandle = scene;
			nextAuditAt = now + 5.0;
			lastAuditAt = double.NegativeInfinity;
		}
		if (!hasPlayer || now < nextAuditAt)
			return false;
		lastAuditAt = now;
		nextAuditAt = now + interval;
		return true;
	}
}
