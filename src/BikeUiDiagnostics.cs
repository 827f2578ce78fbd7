/*
 * Logs, without changing anything, the visible Image and RawImage elements on screen-space
 * canvases whose screen rectangle overlaps the bottom-left quarter of the screen. TryInspect must
 * be called repeatedly: the first call arms a 12-second unscaled timer, and a later call after it
 * expires runs one Inspect pass that filters every loaded Graphic and logs up to 30 entries. The
 * static flags make this happen once, with at most one failure warning, until Reset clears them
 * and the next call re-arms the timer.
 */
using System.Globalization;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ScheduleIBikePack;

/// <summary>Logs visible bottom-left bike HUD candidates once until reset.</summary>
internal static class BikeUiDiagnostics
{
    private const int MaxEntries = 30;
    private const float Delay = 12f;
    /// <summary>
    /// A negative value means the timer is not armed yet.
    /// </summary>
    private static float inspectAt = -1f;
    private static bool inspected;
    private static bool errorReported;

    public static void TryInspect()
    {
        if (inspected)
            return;
        try
        {
            if (inspectAt < 0f)
            {
                inspectAt = Time.unscaledTime + Delay;
                return;
            }
            if (Time.unscaledTime < inspectAt
                || Screen.width <= 0
                || Screen.height <= 0)
            {
                return;
            }
            // This is set before the pass, so neither success nor an exception inside it causes a
            // retry.
            inspected = true;
            Inspect();
        }
        catch (Exception exception)
        {
            inspected = true;
            if (errorReported)
                return;
            errorReported = true;
            MelonLogger.Warning(
                "Bike HUD inspection unavailable: "
                + exception.GetType().Name
                + ": " + exception.Message);
        }
    }

    private static void Inspect()
    {
        // Unity screen coordinates start at the bottom-left, so this rectangle covers the
        // bottom-left quarter; on 1920x1080 it is 480x270 pixels.
        var screenBounds = new Rect(
            0f,
            0f,
            Screen.width * 0.25f,
            Screen.height * 0.25f);
        int count = 0;
        var seen = new HashSet<int>();
        MelonLogger.Msg(
            $"Bike HUD inspection: existing visible images in bottom-left quarter, "
            + $"screen={Screen.width}x{Screen.height}, maximum={MaxEntries}. "
            + "No UI is changed.");
        // FindObjectsOfTypeAll also returns inactive objects and objects outside scenes, which the
        // checks below drop; the seen set keeps any graphic from being logged twice.
        foreach (Graphic graphic in Resources
            .FindObjectsOfTypeAll<Graphic>())
        {
            if (graphic == null
                || !graphic.enabled
                || !graphic.gameObject.activeInHierarchy)
            {
                continue;
            }
            Scene candidateScene = graphic.gameObject.scene;
            if (!candidateScene.IsValid())
                continue;
            if (!candidateScene.isLoaded
                || !seen.Add(graphic.GetInstanceID()))
            {
                continue;
            }
            // RawImage is tried only when the graphic is not an Image; other Graphic types are
            // skipped.
            Image image = graphic.TryCast<Image>();
            RawImage raw = image == null
                ? graphic.TryCast<RawImage>()
                : null;
            if (image == null && raw == null)
                continue;
            Canvas canvas = graphic.canvas;
            if (canvas == null || !canvas.enabled
                || !canvas.gameObject.activeInHierarchy
                || canvas.renderMode == RenderMode.WorldSpace)
            {
                continue;
            }
            CanvasRenderer renderer = graphic.canvasRenderer;
            // Skips the graphic when its own color, its renderer or an ancestor CanvasGroup brings
            // alpha to 0.005 or below, or when the renderer is culled.
            if (graphic.color.a <= 0.005f
                || (renderer != null
                    && (renderer.cull
                        || renderer.GetAlpha() <= 0.005f))
                || !ParentCanvasGroupsVisible(
                    graphic.transform))
            {
                continue;
            }
            // Overlay canvases use a null camera, whose projection treats world positions as
            // screen pixels; other screen-space canvases project through their own camera.
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : canvas.worldCamera;
            if (!TryScreenRect(graphic.rectTransform, camera, out Rect rect)
                || !rect.Overlaps(screenBounds))
            {
                continue;
            }

            string type = image != null ? "Image" : "RawImage";
            string asset;
            if (image != null)
            {
                // When an override sprite is set, it is the one being shown, so it is preferred.
                Sprite sprite = image.overrideSprite != null
                    ? image.overrideSprite
                    : image.sprite;
                asset = "sprite=" + SafeName(
                    sprite != null ? sprite.name : "<none>");
            }
            else
            {
                asset = "texture=" + SafeName(
                    raw.texture != null ? raw.texture.name : "<none>");
            }
            count++;
            MelonLogger.Msg(
                $"Bike HUD inspection [{count}]: {type} "
                + $"path={Hierarchy(graphic.transform)} "
                + $"px={Format(rect)} {asset} "
                + $"canvas={canvas.renderMode}.");
            // The loop stops at MaxEntries; the closing line then reports the limit, and it also
            // does so when exactly 30 candidates existed.
            if (count >= MaxEntries)
                break;
        }
        MelonLogger.Msg(
            $"Bike HUD inspection complete: {count} image(s) recorded"
            + (count == MaxEntries ? "; entry limit reached" : "")
            + ". Text contents and colors are omitted.");
    }

    /// <summary>
    /// Walks from the graphic itself up to the root, and any enabled CanvasGroup with alpha at
    /// 0.005 or below hides it. A group with ignoreParentGroups ends the walk once the other groups
    /// on that object are checked.
    /// </summary>
    private static bool ParentCanvasGroupsVisible(Transform transform)
    {
        for (var current = transform; current != null;
            current = current.parent)
        {
            bool ignoreAncestors = false;
            foreach (CanvasGroup group in current
                .GetComponents<CanvasGroup>())
            {
                if (group == null || !group.enabled)
                    continue;
                if (group.alpha <= 0.005f)
                    return false;
                if (group.ignoreParentGroups)
                    ignoreAncestors = true;
            }
            if (ignoreAncestors)
                break;
        }
        return true;
    }

    /// <summary>
    /// Projects the four corners of the local rect to screen space and takes their bounding box, so
    /// rotated or scaled elements still get an axis-aligned rectangle.
    /// </summary>
    private static bool TryScreenRect(
        RectTransform transform,
        Camera camera,
        out Rect result)
    {
        result = default;
        if (transform == null)
            return false;
        Rect local = transform.rect;
        var corners = new[]
        {
            RectTransformUtility.WorldToScreenPoint(
                camera,
                transform.TransformPoint(
                    new Vector3(local.xMin, local.yMin, 0f))),
            RectTransformUtility.WorldToScreenPoint(
                camera,
                transform.TransformPoint(
                    new Vector3(local.xMax, local.yMin, 0f))),
            RectTransformUtility.WorldToScreenPoint(
                camera,
                transform.TransformPoint(
                    new Vector3(local.xMax, local.yMax, 0f))),
            RectTransformUtility.WorldToScreenPoint(
                camera,
                transform.TransformPoint(
                    new Vector3(local.xMin, local.yMax, 0f)))
        };
        float xMin = Mathf.Min(Mathf.Min(corners[0].x, corners[1].x),
            Mathf.Min(corners[2].x, corners[3].x));
        float yMin = Mathf.Min(Mathf.Min(corners[0].y, corners[1].y),
            Mathf.Min(corners[2].y, corners[3].y));
        float xMax = Mathf.Max(Mathf.Max(corners[0].x, corners[1].x),
            Mathf.Max(corners[2].x, corners[3].x));
        float yMax = Mathf.Max(Mathf.Max(corners[0].y, corners[1].y),
            Mathf.Max(corners[2].y, corners[3].y));
        // A rectangle that is non-finite, or thinner than half a pixel in either direction, counts
        // as not on screen.
        if (!float.IsFinite(xMin)
            || !float.IsFinite(yMin)
            || !float.IsFinite(xMax)
            || !float.IsFinite(yMax)
            || xMax - xMin <= 0.5f
            || yMax - yMin <= 0.5f)
        {
            return false;
        }
        result = new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        return true;
    }

    /// <summary>
    /// Builds a root-first path of at most 16 names, so deeper hierarchies lose their topmost
    /// ancestors; past 640 characters, only the end nearest the graphic is kept.
    /// </summary>
    private static string Hierarchy(Transform transform)
    {
        var parts = new List<string>();
        for (var current = transform; current != null && parts.Count < 16;
            current = current.parent)
        {
            parts.Add(SafeName(current.name));
        }
        parts.Reverse();
        string result = string.Join("/", parts);
        return result.Length <= 640 ? result : result[^640..];
    }

    private static string SafeName(string name)
    {
        // Line breaks become spaces so each entry stays on one log line, and names are cut to 96
        // characters.
        string safe = (name ?? "<none>").Replace('\r', ' ').Replace('\n', ' ');
        return safe.Length <= 96
            ? safe
            : safe[..96];
    }

    /// <summary>
    /// Uses invariant culture and whole-pixel rounding: x 12.6, y 0, width 100.2 and height 40
    /// print as (13,0,100,40).
    /// </summary>
    private static string Format(Rect rect) => string.Format(
        CultureInfo.InvariantCulture,
        "({0:0},{1:0},{2:0},{3:0})",
        rect.x,
        rect.y,
        rect.width,
        rect.height);

    /// <summary>
    /// Re-arms the inspection, so the next TryInspect starts a fresh 12-second wait.
    /// </summary>
    public static void Reset()
    {
        inspectAt = -1f;
        inspected = false;
        errorReported = false;
    }
}
