using UnityEngine;
using TMPro;
using UnityEngine.UI;
using ValheimClassObelisk;

/// <summary>
/// A perk proc's life, drawn as two layers of soft-edged mist
/// scrolling in opposite directions - it spent its charge and is spilling
/// out. Off means cleared: the drift eases out and the mist slips away as
/// if the wind took it. Owned by the row it dissolves from; it cleans up
/// after itself.
/// </summary>
public class PerkMist : MonoBehaviour {
  private const float ClearDelay = 0.4f;
  private const float ClearTime = 1.6f;
  private static readonly Color FarTint = new Color(0.59f, 0.64f, 0.73f, 0.3f);
  private static readonly Color NearTint = new Color(0.77f, 0.81f, 0.89f, 0.4f);

  private RawImage _far;
  private RawImage _near;
  private float _phase;
  private float _clock;
  private bool _clearing;

  public static PerkMist Add(Transform row, bool clear) {
    Sprite fog = UiStone.Art("ui_mist_fog", false);
    if (row == null || fog == null) return null;
    // Drift wraps uvRect.x, and the near layer is 1.2 wide, so UVs pass 1 and need a repeating
    // texture.
    fog.texture.wrapMode = TextureWrapMode.Repeat;

    var host = new GameObject("perk-mist");
    host.transform.SetParent(row, false);
    RectTransform rect = host.AddComponent<RectTransform>();
    rect.anchorMin = Vector2.zero;
    rect.anchorMax = Vector2.one;
    rect.offsetMin = new Vector2(4f, 0f);
    rect.offsetMax = new Vector2(-8f, 0f);
    // A canvas of its own keeps the scrolling layers from rebuilding the row's canvas.
    host.AddComponent<Canvas>();

    PerkMist mist = host.AddComponent<PerkMist>();
    // Each row drifts from a different phase so a stack isn't a marching band.
    mist._phase = Random.value * 10f;
    mist._far = Layer(host.transform, fog.texture, FarTint,
      new Rect(Mathf.Repeat(mist._phase * 0.37f, 1f), 0.3f, 0.7f, 1f));
    mist._near = Layer(host.transform, fog.texture, NearTint,
      new Rect(Mathf.Repeat(mist._phase * 0.21f, 1f), 0f, 1.2f, 1f));
    mist._clearing = clear;
    // Applies the first alpha and pulse before the first rendered frame.
    mist.Tick(0f);
    return mist;
  }

  private static RawImage Layer(Transform parent, Texture texture, Color tint, Rect uv) {
    var layer = new GameObject("fog");
    layer.transform.SetParent(parent, false);
    RectTransform rect = layer.AddComponent<RectTransform>();
    rect.anchorMin = Vector2.zero;
    rect.anchorMax = Vector2.one;
    rect.offsetMin = Vector2.zero;
    rect.offsetMax = Vector2.zero;
    SoftEdgeRawImage image = layer.AddComponent<SoftEdgeRawImage>();
    image.texture = texture;
    image.color = tint;
    image.uvRect = uv;
    image.raycastTarget = false;
    return image;
  }

  /// <summary>
  /// Unscaled time keeps the mist moving while the game's time scale is changed or paused.
  /// </summary>
  private void Update() { Tick(Time.unscaledDeltaTime); }

  private void Tick(float dt) {
    _clock += dt;
    float fade = 1f;
    float scroll = 1f;
    if (_clearing) {
      // _clock counts from Add, and _clearing is only set there, so the delay runs from creation.
      float t = Mathf.Clamp01((_clock - ClearDelay) / ClearTime);
      if (t >= 1f) { Destroy(gameObject); return; }
      // Smoothstep easing. For example, t = 0.5 gives fade 0.5. The mist holds full strength for
      // ClearDelay and is gone 2.0 seconds in.
      fade = 1f - t * t * (3f - 2f * t);
      // The drift speeds up to six times normal as the mist fades, which reads as being blown
      // away.
      scroll = 1f + 5f * t;
    }

    // The slow pulse is what stops the two layers marching in lockstep
    // into one band dragging across the row: they trade weight instead.
    float pulse = 0.88f + 0.12f * Mathf.Sin((_clock + _phase) * 0.8f);
    Drift(_far, -0.012f * scroll * dt, FarTint, fade * pulse);
    // The near layer gets 2 - pulse, so its weight moves opposite to the far layer. Far ranges
    // 0.76 to 1.0 and near ranges 1.0 to 1.24.
    Drift(_near, 0.022f * scroll * dt, NearTint, fade * (2f - pulse));
  }

  private static void Drift(RawImage layer, float du, Color tint, float fade) {
    if (layer == null) return;
    Rect rect = layer.uvRect;
    rect.x = Mathf.Repeat(rect.x + du, 1f);
    layer.uvRect = rect;
    tint.a *= fade;
    layer.color = tint;
  }
}

/// <summary>
/// RawImage with a soft edge: the mesh is a 4x4 grid whose border ring is
/// the same colour at zero alpha, so the image fades out towards its edges.
/// </summary>
public class SoftEdgeRawImage : RawImage {
  public Vector2 Fade = new Vector2(40f, 16f);

  // Four columns and four rows where only the central 2x2 keeps the image
  // colour; the border ring around them goes transparent.
  private static readonly float[] Xs = new float[4];
  private static readonly float[] Ys = new float[4];

  protected override void OnPopulateMesh(VertexHelper vh) {
    vh.Clear();
    Rect rect = GetPixelAdjustedRect();
    if (rect.width <= 0f || rect.height <= 0f) return;

    // Capping at half the size keeps the inner columns and rows from crossing on small rects.
    float fadeX = Mathf.Min(Fade.x, rect.width * 0.5f);
    float fadeY = Mathf.Min(Fade.y, rect.height * 0.5f);
    Xs[0] = rect.xMin; Xs[1] = rect.xMin + fadeX;
    Xs[2] = rect.xMax - fadeX; Xs[3] = rect.xMax;
    Ys[0] = rect.yMin; Ys[1] = rect.yMin + fadeY;
    Ys[2] = rect.yMax - fadeY; Ys[3] = rect.yMax;

    Rect uv = uvRect;
    Color32 inner = color;
    Color32 outer = inner;
    outer.a = 0;
    for (int row = 0; row < 4; row++) {
      for (int col = 0; col < 4; col++) {
        bool interior = (col == 1 || col == 2) && (row == 1 || row == 2);
        float u = uv.x + uv.width * (Xs[col] - rect.xMin) / rect.width;
        float v = uv.y + uv.height * (Ys[row] - rect.yMin) / rect.height;
        vh.AddVert(new Vector3(Xs[col], Ys[row]), interior ? inner : outer,
          new Vector4(u, v, 0f, 0f));
      }
    }
    for (int row = 0; row < 3; row++) {
      for (int col = 0; col < 3; col++) {
        // Vertex index is row * 4 + col, so i + 4 is the vertex above and i + 5 is above-right.
        // Each cell is two triangles.
        int i = row * 4 + col;
        vh.AddTriangle(i, i + 4, i + 5);
        vh.AddTriangle(i, i + 5, i + 1);
      }
    }
  }
}
