/*
 * Drives a spreading shader skin over a character and keeps a BodySpots particle set in step with
 * it. Add attaches the component beside a BodySpots, gives those spots the same patch scale and
 * offset, and, when drawn, creates an outline shell loaded with the look's shader values. SetGoal
 * sets a target coverage. Update eases the live coverage toward that target, or toward zero once
 * the attachment is gone or stopping, and pushes it to the shell. Coverage reaches the spots
 * either at once, when spots lead, or in small steps as the skin grows. Destroying the component
 * also destroys the shell's object.
 */
using UnityEngine;
namespace ValheimClassObelisk.Fx;
internal sealed class BodySkin : MonoBehaviour
{
  /// <summary>
  /// Coverage lost per second while shrinking, so full coverage of 1 fades out in about 0.625 s.
  /// </summary>
  private const float FadeRate = 1.6f;
  /// <summary>
  /// Minimum coverage change before the spots are resolved again, so BodySpots.Resolve does not run
  /// every frame during growth.
  /// </summary>
  private const float RepickStep = 0.02f;
  /// <summary>
  /// Shared by all skins so each shell gets a distinct name.
  /// </summary>
  private static int _serial;
  private FxOutline _shell;
  private FxAttachment _attachment;
  private BodySpots _spots;
  private float _coverage;
  private float _shown;
  private float _goal;
  /// <summary>
  /// Coverage last sent to the spots; -1 means nothing has been sent yet, which SetGoal checks to
  /// seed the spots once.
  /// </summary>
  private float _picked = -1f;
  private float _growSeconds;
  private bool _spotsLead;
  private int _maxSpots;
  public static BodySkin Add(BodySpots spots, Character owner, FxAttachment attachment, string kind, SkinLook look, float growSeconds, bool spotsLead, bool drawn = true)
  {
    BodySkin bodySkin = spots.gameObject.AddComponent<BodySkin>();
    bodySkin._spots = spots;
    bodySkin._attachment = attachment;
    // Floored at 0.05 because Update divides by this value.
    bodySkin._growSeconds = Mathf.Max(0.05f, growSeconds);
    bodySkin._spotsLead = spotsLead;
    // Uses the same scale and offset that are sent below as _PatchScale and _PatchOffset.
    spots.UsePatches(look.Scale, look.Offset);
    Material material = drawn ? FxAssets.BodyPatch : null;
    // With drawn false or no BodyPatch material there is no shell; SetLook and the shader part of
    // Update then do nothing, but the spots still follow coverage.
    bodySkin._shell = (material != null ? FxOutline.AttachMaterial(owner, kind + "skin" + (++_serial).ToString(), material, true) : null);
    if (bodySkin._shell != null)
    {
      bodySkin._shell.SetTexture("_PatchTex", PatchNoise.Texture);
      bodySkin._shell.SetFloat("_PatchScale", look.Scale);
      bodySkin._shell.SetVector("_PatchOffset", new Vector4(look.Offset.x, look.Offset.y, 0f, 0f));
      bodySkin._shell.SetColor("_ColorCore", look.Core);
      bodySkin._shell.SetColor("_ColorRim", look.Rim);
      bodySkin._shell.SetColor("_ColorHot", look.Hot);
      bodySkin._shell.SetFloat("_Edge", look.Edge);
      bodySkin._shell.SetFloat("_Rim", look.RimWidth);
      bodySkin._shell.SetFloat("_RimBoost", look.RimBoost);
      bodySkin._shell.SetFloat("_RimMix", look.RimMix);
      bodySkin._shell.SetFloat("_Glow", look.Glow);
      bodySkin._shell.SetFloat("_Vein", look.Vein);
      bodySkin._shell.SetFloat("_VeinFine", look.VeinFine);
      bodySkin._shell.SetFloat("_GlowScale", look.VeinScale);
      bodySkin._shell.SetFloat("_Throb", look.Throb);
      bodySkin._shell.SetFloat("_Crack", look.Crack);
      bodySkin._shell.SetFloat("_CrackCells", Mathf.Max(1f, look.CrackCells));
      bodySkin._shell.SetFloat("_Warp", look.Warp);
      bodySkin._shell.SetVector("_MirrorShift", new Vector4(look.MirrorShift.x, look.MirrorShift.y, 0f, 0f));
      bodySkin._shell.SetFloat("_Heat", look.Heat);
      bodySkin._shell.SetFloat("_Intensity", look.Intensity);
      bodySkin._shell.SetFloat("_Pulse", look.Pulse);
      // Coverage starts at 0, so the skin grows in from nothing.
      bodySkin._shell.SetFloat("_Coverage", bodySkin._coverage);
    }
    return bodySkin;
  }
  public void SetLook(string property, float value)
  {
    if (_shell != null)
      _shell.SetFloat(property, value);
  }
  /// <summary>
  /// Clamps the goal to 0..1. When spots lead they jump straight to the goal. Otherwise only the
  /// first call seeds them at a small coverage, for example goal 0.5 gives 0.04, and Update raises
  /// it as the skin spreads.
  /// </summary>
  public void SetGoal(float coverage, int maxSpots)
  {
    _goal = Mathf.Clamp01(coverage);
    _maxSpots = maxSpots;
    if (_spotsLead)
    {
      _picked = _goal;
      _spots.SetCoverage(_goal, _maxSpots);
    }
    else if (_picked < 0f)
    {
      _picked = Mathf.Min(_goal, 0.04f);
      _spots.SetCoverage(_picked, _maxSpots);
    }
  }
  /// <summary>
  /// Gives each character and effect kind a patch offset in [0,1) on both axes. It is derived from
  /// the ZDOID hash when there is one, and from the instance id otherwise. Kind shifts x by 0.37
  /// and y by 0.61 per step, so different effects on one body get different patterns.
  /// </summary>
  public static Vector2 OffsetFor(Character owner, int kind)
  {
    ZDOID id = (owner != null) ? owner.GetZDOID() : ZDOID.None;
    if (id.IsNone())
    {
      int instance = (owner != null) ? owner.GetInstanceID() : 0;
      return new Vector2(Mathf.Repeat(instance * 0.6180339f + kind * 0.37f, 1f), Mathf.Repeat(instance * 0.4142135f + kind * 0.61f, 1f));
    }
    // The multiply wraps in unchecked arithmetic. The low 16 bits become x and the high 16 bits
    // become y, each divided by 65536.
    uint hash = (uint)(id.GetHashCode() * -1640531535);
    return new Vector2(Mathf.Repeat((hash & 65535U) / 65536f + kind * 0.37f, 1f), Mathf.Repeat((hash >> 16) / 65536f + kind * 0.61f, 1f));
  }
  private void Update()
  {
    bool ending = _attachment == null || _attachment.Stopping;
    float target = ending ? 0f : _goal;
    // Growth speed scales with the goal, so any goal is reached in about growSeconds: goal 0.5 and
    // 2 s gives 0.25 per second. Goals under 0.02 use 0.02. Shrinking always uses FadeRate.
    float rate = (target > _coverage) ? (Mathf.Max(_goal, 0.02f) / _growSeconds) : FadeRate;
    _coverage = Mathf.MoveTowards(_coverage, target, Time.deltaTime * rate);
    if (_shell != null)
    {
      // Hides the shell when the spots' camera nearness is 0.
      _shell.SetVisible(_spots == null || _spots.Nearness() > 0f);
      // Writes the shader value only when it changes.
      if (!Mathf.Approximately(_coverage, _shown))
      {
        _shown = _coverage;
        _shell.SetFloat("_Coverage", _coverage);
      }
    }
    // While growing, the spots are resolved again after each 0.02 of change, for example at 0.06,
    // 0.08 and so on from a 0.04 start.
    if (!ending && !_spotsLead && Mathf.Abs(_coverage - _picked) >= RepickStep)
    {
      _picked = _coverage;
      _spots.SetCoverage(_coverage, _maxSpots);
    }
  }
  private void OnDestroy()
  {
    if (_shell != null)
      Object.Destroy(_shell.gameObject);
  }
}
