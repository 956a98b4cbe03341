/*
 * Picks anchor points on a character's body as particle spots and emits particles from them by
 * hand each frame. Add binds the anchors from BodyAnchors. Callers register streams and may add
 * seeds, a filter, patch or vein settings and pins; SetSpotCount or SetCoverage then runs Resolve
 * to rebuild the spot list. Resolve puts fixed seeds first, can scatter new random seeds kept
 * apart from one another, then fills by noise patches over anchor UVs or by count in anchor order.
 * LateUpdate spreads emissions over spots and pins, scaled by camera nearness, and carries
 * fractional debt per stream between frames.
 */
using System.Collections.Generic;
using UnityEngine;
namespace ValheimClassObelisk.Fx;
internal sealed class BodySpots : MonoBehaviour
{
  /// <summary>
  /// One particle layer. PerSpot is particles per second per spot or pin, Disc is the spread radius
  /// across the surface, Push and Out are offset and speed along the outward direction, and Lift
  /// raises each particle by its size times Lift.
  /// </summary>
  internal sealed class Stream
  {
    public string Name;
    public ParticleSystem System;
    public float PerSpot;
    public float Disc;
    public float Push;
    public float Lift;
    public float Out;
    public Vector3 Velocity;
    public float Jitter;
    public float SizeMin;
    public float SizeMax;
    public float LifeMin;
    public float LifeMax;
    /// <summary>
    /// Fraction of a particle still owed, carried across frames.
    /// </summary>
    internal float Debt;
  }
  /// <summary>
  /// Caps the debt so a long frame or many spots cannot cause one huge burst.
  /// </summary>
  private const int MaxEmitsPerFrame = 40;
  /// <summary>
  /// An anchor counts as off-vein when its vein noise is further than width times 2.5 from 0.5.
  /// </summary>
  private const float VeinReach = 2.5f;
  private const int ScatterTries = 30;
  /// <summary>
  /// Scratch list of world points of chosen seeds, shared by all instances and rebuilt on each
  /// scatter.
  /// </summary>
  private static readonly List<Vector3> TakenAt = new List<Vector3>();
  private Character _owner;
  private FxAttachment _attachment;
  private BodyAnchors.Anchor[] _anchors;
  private bool _hasUv;
  private readonly List<Stream> _streams = new List<Stream>();
  /// <summary>
  /// Indices into _anchors for the current spots; _fixed holds seeds that persist across resolves
  /// and always come first.
  /// </summary>
  private readonly List<int> _spots = new List<int>();
  private readonly List<int> _fixed = new List<int>();
  /// <summary>
  /// Parallel to _pinReach: pin k uses reach k.
  /// </summary>
  private readonly List<BodyAnchors.Anchor> _pins = new List<BodyAnchors.Anchor>();
  private readonly List<float> _pinReach = new List<float>();
  private int _count;
  private bool _byPatch;
  private float _coverage;
  private float _patchScale;
  private Vector2 _patchOffset;
  private int _patchMax;
  private bool _scatter;
  private float _veinScale;
  private float _veinWidth;
  private float _veinWarp;
  private Vector2 _veinMirrorShift;
  internal BodyAnchors.Anchor[] Anchors => _anchors;
  public int Level { get; set; }
  public float Scale { get; private set; }
  public FxFlickerLight Glow { get; set; }
  public Character Owner => _owner;
  public float Age
  {
    get
    {
      if (_attachment == null)
        return 0f;
      return _attachment.Age;
    }
  }
  public bool Ending
  {
    get
    {
      if (_attachment != null)
        return _attachment.Stopping;
      // With no attachment the spots count as ending.
      return true;
    }
  }
  public int SpotCount => _spots.Count;
  public List<Renderer> Sources()
  {
    List<Renderer> list = new List<Renderer>();
    if (_anchors == null)
      return list;
    foreach (BodyAnchors.Anchor anchor in _anchors)
    {
      if (anchor.Source != null && !list.Contains(anchor.Source))
        list.Add(anchor.Source);
    }
    return list;
  }
  public static BodySpots Add(GameObject root, Character owner, FxAttachment attachment)
  {
    BodySpots bodySpots = root.AddComponent<BodySpots>();
    bodySpots._owner = owner;
    bodySpots._attachment = attachment;
    bodySpots.Scale = Body.Of(owner).Scale;
    bodySpots.Bind();
    return bodySpots;
  }
  /// <summary>
  /// Caches the anchors once. It returns false until BodyAnchors exists for the owner, so
  /// LateUpdate keeps calling Resolve while _anchors is null.
  /// </summary>
  private bool Bind()
  {
    if (_anchors != null)
      return true;
    BodyAnchors bodyAnchors = (_owner != null) ? BodyAnchors.Of(_owner, false) : null;
    if (bodyAnchors == null)
      return false;
    _anchors = bodyAnchors.All;
    _hasUv = bodyAnchors.HasUv;
    return true;
  }
  /// <summary>
  /// Turns off rate, burst and looping shape emission, so the system only emits what LateUpdate
  /// asks for.
  /// </summary>
  public Stream AddStream(FxSpec spec, int maxParticles)
  {
    spec.Loop = true;
    spec.Burst = 0;
    spec.Rate = 0f;
    spec.Shape = FxShape.Point;
    spec.MaxParticles = maxParticles;
    Stream stream = new Stream{ Name = spec.Name, System = Fx.Layer(gameObject, spec) };
    _streams.Add(stream);
    return stream;
  }
  public Stream Get(string name)
  {
    foreach (Stream stream in _streams)
    {
      if (stream.Name == name)
        return stream;
    }
    return null;
  }
  /// <summary>
  /// Only grows unless shrink is set: with _count 5, asking for 3 keeps 5, while shrink gives 3. It
  /// skips Resolve when nothing changed and the anchors are bound.
  /// </summary>
  public void SetSpotCount(int count, bool shrink = false)
  {
    int wanted = shrink ? Mathf.Max(0, count) : Mathf.Max(_count, count);
    if (wanted == _count && _anchors != null)
      return;
    _count = wanted;
    Resolve();
  }
  public void Scatter()
  {
    _scatter = true;
  }
  /// <summary>
  /// Negative and duplicate indices are ignored; indices past the anchor array are kept but skipped
  /// by Resolve.
  /// </summary>
  public void Seed(IEnumerable<int> points)
  {
    foreach (int point in points)
    {
      if (point >= 0 && !_fixed.Contains(point))
        _fixed.Add(point);
    }
  }
  public void Pin(BodyAnchors.Anchor at, float reach)
  {
    _pins.Add(at);
    _pinReach.Add(reach);
  }
  public void ClearPins()
  {
    _pins.Clear();
    _pinReach.Clear();
  }
  public int PinCount => _pins.Count;
  public void UsePatches(float scale, Vector2 offset)
  {
    _byPatch = true;
    _patchScale = scale;
    _patchOffset = offset;
  }
  public void UseVeins(float scale, float width, float warp, Vector2 mirrorShift)
  {
    _veinScale = scale;
    _veinWidth = width;
    _veinWarp = warp;
    _veinMirrorShift = mirrorShift;
  }
  private float VeinValue(BodyAnchors.Anchor anchor, Vector2 p)
  {
    Vector2 warp = new Vector2(PatchNoise.Sample(p * 1.7f) - 0.5f, PatchNoise.Sample(p * 1.7f + new Vector2(0.43f, 0.71f)) - 0.5f);
    return PatchNoise.Sample(p * _veinScale + warp * _veinWarp + _veinMirrorShift * anchor.Mirror);
  }
  public void SetCoverage(float coverage, int max)
  {
    _coverage = coverage;
    _patchMax = max;
    Resolve();
  }
  private void Resolve()
  {
    if (!Bind())
      return;
    if (_scatter)
    {
      // Adds seeds only until _fixed reaches _count; existing seeds stay, and their live points
      // are loaded into TakenAt first.
      if (_fixed.Count < _count)
      {
        TakenAt.Clear();
        foreach (int index in _fixed)
        {
          if (index >= 0 && index < _anchors.Length && _anchors[index].Bone != null)
            TakenAt.Add(BodyAnchors.Point(_anchors[index]));
        }
        while (_fixed.Count < _count)
        {
          int chosen = RandomApart();
          // Stops early when no eligible anchor is left.
          if (chosen < 0)
            break;
          _fixed.Add(chosen);
          TakenAt.Add(BodyAnchors.Point(_anchors[chosen]));
        }
      }
    }
    _spots.Clear();
    // With scatter on, only the first _count seeds are used, so a smaller count hides later seeds
    // without removing them.
    for (int i = 0; i < _fixed.Count && (!_scatter || i < _count); i++)
    {
      if (_fixed[i] < _anchors.Length)
        _spots.Add(_fixed[i]);
    }
    // Patch mode needs UVs; without them it falls back to the count fill below.
    if (_byPatch && _hasUv)
    {
      OnPatches();
      return;
    }
    // Example: 40 anchors, coverage 0.25 and patchMax 6 give 10, clamped to 6, plus 2 seeds gives
    // 8. The result is then capped at the anchor count and filled in index order from anchors that
    // pass the filter.
    int wanted = _byPatch ? (Mathf.Clamp(Mathf.RoundToInt(_anchors.Length * _coverage), 1, Mathf.Max(1, _patchMax)) + _fixed.Count) : _count;
    wanted = Mathf.Min(wanted, _anchors.Length);
    for (int j = 0; j < _anchors.Length && _spots.Count < wanted; j++)
    {
      if (!_spots.Contains(j) && Fits(j))
        _spots.Add(j);
    }
  }
  private System.Predicate<BodyAnchors.Anchor> _fit;
  private bool[] _fits;
  /// <summary>
  /// Clearing the cache makes Fits rebuild it lazily for the new filter.
  /// </summary>
  public void Only(System.Predicate<BodyAnchors.Anchor> fits)
  {
    _fit = fits;
    _fits = null;
  }
  /// <summary>
  /// The cache is built once per filter. If no anchor passes, all anchors pass, so a filter can
  /// never leave nothing to pick.
  /// </summary>
  private bool Fits(int index)
  {
    if (_fit == null)
      return true;
    if (_fits == null)
    {
      _fits = new bool[_anchors.Length];
      bool any = false;
      for (int i = 0; i < _fits.Length; i++)
      {
        _fits[i] = _fit(_anchors[i]);
        any = any || _fits[i];
      }
      for (int i = 0; i < _fits.Length && !any; i++)
        _fits[i] = true;
    }
    return _fits[index];
  }
  /// <summary>
  /// Tries 30 random anchors and keeps the one whose nearest taken point is farthest away, using
  /// squared distance. With no taken points the first valid candidate wins. If no sampled anchor is
  /// valid, it takes the first valid anchor in order, or returns -1.
  /// </summary>
  private int RandomApart()
  {
    int result = -1;
    float farthest = -1f;
    for (int i = 0; i < ScatterTries; i++)
    {
      int index = Random.Range(0, _anchors.Length);
      if (_anchors[index].Bone != null && Fits(index) && !_fixed.Contains(index))
      {
        Vector3 point = BodyAnchors.Point(_anchors[index]);
        float nearest = float.MaxValue;
        for (int j = 0; j < TakenAt.Count; j++)
          nearest = Mathf.Min(nearest, (TakenAt[j] - point).sqrMagnitude);
        if (nearest > farthest)
        {
          farthest = nearest;
          result = index;
        }
      }
    }
    for (int k = 0; k < _anchors.Length && result < 0; k++)
    {
      if (_anchors[k].Bone != null && Fits(k) && !_fixed.Contains(k))
        result = k;
    }
    return result;
  }
  /// <summary>
  /// An anchor qualifies when its noise is at least 1 - coverage; coverage 0.3 needs noise of 0.7
  /// or more. Seeds already listed are skipped, and the list is capped at patchMax plus the seed
  /// count.
  /// </summary>
  private void OnPatches()
  {
    float threshold = 1f - _coverage;
    int cap = _patchMax + _fixed.Count;
    int strongest = -1;
    float strongestNoise = -1f;
    int offVein = -1;
    for (int i = 0; i < _anchors.Length; i++)
    {
      Vector2 p = _anchors[i].Uv * _patchScale + _patchOffset;
      float noise = PatchNoise.Sample(p);
      if (noise > strongestNoise)
      {
        strongestNoise = noise;
        strongest = i;
      }
      if (!(noise < threshold) && !_fixed.Contains(i))
      {
        if (_veinScale > 0f && Mathf.Abs(VeinValue(_anchors[i], p) - 0.5f) > _veinWidth * VeinReach)
        {
          if (offVein < 0)
            offVein = i;
        }
        else if (_spots.Count < cap)
          _spots.Add(i);
      }
    }
    // If the vein test rejected every patch anchor, the first rejected one is still added so
    // something shows.
    if (_spots.Count == _fixed.Count && offVein >= 0)
      _spots.Add(offVein);
    // With nothing at all and coverage above 0.01, the anchor with the strongest noise is used.
    if (_spots.Count == 0 && _coverage > 0.01f && strongest >= 0)
      _spots.Add(strongest);
  }
  /// <summary>
  /// Returns false when i is out of range or the anchor's bone is gone; in the second case index
  /// and anchor are still filled in.
  /// </summary>
  public bool Spot(int i, out int index, out BodyAnchors.Anchor anchor)
  {
    index = -1;
    anchor = default;
    if (_anchors == null || i < 0 || i >= _spots.Count)
      return false;
    index = _spots[i];
    anchor = _anchors[index];
    return anchor.Bone != null;
  }
  public string DescribeSpots()
  {
    if (_anchors == null)
      return "points not built";
    List<string> list = new List<string>();
    foreach (int spot in _spots)
    {
      BodyAnchors.Anchor anchor = _anchors[spot];
      list.Add((anchor.Bone != null ? anchor.Bone.name : "gone") + " girth=" + anchor.Girth.ToString("0.00") + " reach=" + anchor.Reach.ToString("0.00"));
    }
    return string.Join(", ", list.ToArray());
  }
  public bool RandomSpot(out Vector3 point, out Vector3 outward)
  {
    point = Vector3.zero;
    outward = Vector3.up;
    int total = _spots.Count + _pins.Count;
    // Fails when there are no spots or pins, no owner, or no anchors and no pins.
    if (total == 0 || _owner == null || _anchors == null && _pins.Count == 0)
      return false;
    int index = Random.Range(0, total);
    BodyAnchors.Anchor anchor = (index < _spots.Count) ? _anchors[_spots[index]] : _pins[index - _spots.Count];
    if (anchor.Bone == null)
      return false;
    point = BodyAnchors.Point(anchor);
    outward = BodyAnchors.Outward(anchor);
    return true;
  }
  public float Nearness()
  {
    return NearnessAt(transform.position);
  }
  /// <summary>
  /// Gives 1 up to FullDistance and 0 beyond CutDistance, linear in between; with no main camera it
  /// gives 1.
  /// </summary>
  public static float NearnessAt(Vector3 position)
  {
    Camera main = Camera.main;
    if (main == null)
      return 1f;
    float distance = (position - main.transform.position).magnitude;
    return 1f - Mathf.InverseLerp(BodyFxTune.FullDistance, BodyFxTune.CutDistance, distance);
  }
  private void LateUpdate()
  {
    if (_owner == null || (_attachment != null && _attachment.Stopping))
      return;
    if (_anchors == null)
      Resolve();
    int total = _spots.Count + _pins.Count;
    if (total == 0)
      return;
    // Example: 4 spots and pins, a 0.02 s frame and nearness 0.5 give 0.04; a stream with PerSpot
    // 10 then gains 0.4 debt.
    float owed = Time.deltaTime * total * Nearness();
    if (owed <= 0f)
      return;
    foreach (Stream stream in _streams)
    {
      if (stream.System != null && !(stream.PerSpot <= 0f))
      {
        stream.Debt = Mathf.Min(stream.Debt + owed * stream.PerSpot, MaxEmitsPerFrame);
        // When the system is full, the whole part of the debt is dropped and only the fraction is
        // kept.
        int room = stream.System.main.maxParticles - stream.System.particleCount;
        while (stream.Debt >= 1f)
        {
          if (room <= 0)
          {
            stream.Debt -= Mathf.Floor(stream.Debt);
            break;
          }
          stream.Debt -= 1f;
          int index = Random.Range(0, total);
          // A pin limits the disc to its own reach.
          bool emitted = index < _spots.Count ? Emit(stream, _anchors[_spots[index]], stream.Disc) : Emit(stream, _pins[index - _spots.Count], Mathf.Min(stream.Disc, _pinReach[index - _spots.Count]));
          if (emitted)
            room--;
        }
      }
    }
  }
  /// <summary>
  /// Takes a random offset inside a sphere and removes its part along the outward direction, so the
  /// spread lies across the surface. It then adds the push, the size-based lift, the outward and
  /// base velocity, and jitter.
  /// </summary>
  private bool Emit(Stream stream, BodyAnchors.Anchor anchor, float disc)
  {
    if (anchor.Bone == null)
      return false;
    Vector3 outward = BodyAnchors.Outward(anchor);
    Vector3 offset = Random.insideUnitSphere * disc;
    offset -= outward * Vector3.Dot(offset, outward);
    float size = Random.Range(stream.SizeMin, stream.SizeMax);
    ParticleSystem.EmitParams emitParams = new ParticleSystem.EmitParams
    {
      position = BodyAnchors.Point(anchor) + offset + outward * stream.Push + Vector3.up * (size * stream.Lift),
      velocity = outward * stream.Out + stream.Velocity + Random.insideUnitSphere * stream.Jitter,
      startSize = size,
      startLifetime = Random.Range(stream.LifeMin, stream.LifeMax),
      applyShapeToPosition = false
    };
    stream.System.Emit(emitParams, 1);
    return true;
  }
}
