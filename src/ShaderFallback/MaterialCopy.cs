/*
 * Clones a material onto a fallback shader, copying the main texture with its offset and scale,
 * the tint and the render queue, and reading each value back to confirm it held. TryCreate runs
 * these steps in order and reports the first failing step as a short reason string, or the
 * exception type name. The helpers return false when a property is missing or did not stick.
 */
using System;
using UnityEngine;

namespace Ryverheim.ShaderFallback;

internal static class MaterialCopy
{
	private const string MainTexture = "_MainTex";
	private const string TintColor = "_Color";

	internal static bool HasMainTexture(Material source) =>
		source.HasTexture(MainTexture) && source.GetTexture(MainTexture);

	internal static Material? TryCreate(
		Material source,
		Shader target,
		bool mapped,
		out string? rejection)
	{
		Material? candidate = null;
		try
		{
			candidate = new Material(source);
			candidate.shader = target;
			// The reason is set before each step so an early return names the step that failed.
			rejection = "main-tex";
			if (!CopyMainTexture(source, candidate, mapped))
				return null;
			rejection = "color";
			if (!CopyColor(source, candidate))
				return null;
			rejection = "render-queue";
			int renderQueue = source.renderQueue;
			if (renderQueue >= 0)
			{
				candidate.renderQueue = renderQueue;
				if (candidate.renderQueue != renderQueue)
					return null;
			}
			rejection = "shader";
			if (candidate.shader != target)
				return null;
			Material result = candidate;
			// Clearing candidate keeps finally from destroying the returned material; every failed
			// or throwing path destroys it.
			candidate = null;
			rejection = null;
			return result;
		}
		catch (Exception error)
		{
			rejection = $"exception-{error.GetType().Name}";
			return null;
		}
		finally
		{
			if (candidate)
				UnityEngine.Object.Destroy(candidate);
		}
	}

	private static bool CopyMainTexture(
		Material source,
		Material candidate,
		bool mapped)
	{
		// Without the source property, success requires mapped to be false.
		if (!source.HasTexture(MainTexture))
			return !mapped;
		Texture? texture = source.GetTexture(MainTexture);
		if (mapped && !texture || !candidate.HasTexture(MainTexture))
			return false;
		Vector2 offset = source.GetTextureOffset(MainTexture);
		Vector2 scale = source.GetTextureScale(MainTexture);
		candidate.SetTexture(MainTexture, texture);
		candidate.SetTextureOffset(MainTexture, offset);
		candidate.SetTextureScale(MainTexture, scale);
		return candidate.GetTexture(MainTexture) == texture &&
			candidate.GetTextureOffset(MainTexture).Equals(offset) &&
			candidate.GetTextureScale(MainTexture).Equals(scale);
	}

	private static bool CopyColor(Material source, Material candidate)
	{
		if (!source.HasColor(TintColor))
			return true;
		if (!candidate.HasColor(TintColor))
			return false;
		Color tint = source.GetColor(TintColor);
		candidate.SetColor(TintColor, tint);
		return candidate.GetColor(TintColor).Equals(tint);
	}
}
