/*
 * Keeps thrown weapons and arrows that landed as item drops standing where they stuck, and lets a
 * drop that stuck in a moving part ride along with it. Dress adds the component once, restoring
 * its state from values stored on the drop's ZDO. Hold writes the holding piece's id, the part's
 * child-index path, and the local offset and turn to that ZDO so any client can rebuild the hold.
 * The repeating Look re-reads the stand flag and resolves the holder through FindHolder. On the
 * owner, Look clears the flag when Supported finds nothing ahead, while FixedUpdate and Follow
 * keep a standing drop kinematic and moving with its holder.
 */
using System;
using System.Globalization;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimClassObelisk.Marks;

internal sealed class ThrownItem : MonoBehaviour
{
    public static void Dress(ItemDrop drop)
    {
        // Calling this again on a dressed drop does nothing, so it can be called each time a drop
        // appears.
        if (drop == null || drop.GetComponent<ThrownItem>() != null)
        {
            return;
        }

        ZNetView view = drop.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            return;
        }

        ZDO zdo = view.GetZDO();
        if (zdo.GetBool(ArrowItem.Key))
        {
            drop.m_autoPickup = MarksConfig.ArrowAutoPickup;
        }

        // Plain drops stay undressed; only arrows, drops with a thrower id, or drops flagged as
        // standing get the component.
        if (!zdo.GetBool(ArrowItem.Key) && zdo.GetLong(ThrownWeapons.ThrowerHash) == 0 && zdo.GetInt(ThrownWeapons.StandHash) == 0)
        {
            return;
        }

        ThrownItem thrown = drop.gameObject.AddComponent<ThrownItem>();
        thrown._view = view;
        thrown._drop = drop;
        thrown._arrow = zdo.GetBool(ArrowItem.Key);
        if (thrown._arrow && ObjectDB.instance != null)
        {
            thrown._tipLocal = ArrowTip.Of(ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(drop.gameObject)));
        }

        thrown._body = drop.GetComponent<Rigidbody>();
        // Restores a hold saved by Hold, so a drop loaded later resumes riding; _holder stays null
        // until FindHolder resolves it.
        thrown._holdPiece = zdo.GetZDOID(HoldKey);
        thrown._holdAt = zdo.GetVec3(HoldAtHash, Vector3.zero);
        thrown._holdTurn = zdo.GetQuaternion(HoldTurnHash, Quaternion.identity);
        thrown.Look();
        // The first Look runs at once; repeats are spread by instance id, e.g. id -1234 gives
        // -1234 % 750 = -484, so the first repeat comes at 0.25 + 0.484 = 0.734 s, then every
        // second.
        thrown.InvokeRepeating("Look", 0.25f + Mathf.Abs(thrown.GetInstanceID() % 750) / 1000f, LookEvery);
    }

    // A drop that landed sticking in a part is taken over as a hold: it rides with
    // that part while the part is there.
    public static void Hold(ItemDrop drop, Collider part, ZNetView piece)
    {
        // A part without an attached rigidbody is not taken as a holder.
        if (drop == null || part == null || part.attachedRigidbody == null || piece == null || !piece.IsValid())
        {
            return;
        }

        ZNetView view = drop.GetComponent<ZNetView>();
        ThrownItem thrown = drop.GetComponent<ThrownItem>();
        if (view == null || !view.IsValid() || thrown == null)
        {
            return;
        }

        // Null when the part does not sit below the piece, in which case nothing is stored.
        string path = PathOf(part.transform, piece.transform);
        if (path == null)
        {
            return;
        }

        ZDO zdo = view.GetZDO();
        thrown._holdPiece = piece.GetZDO().m_uid;
        // Offset and turn are kept in the part's local space so Follow can re-apply them as the
        // part moves.
        thrown._holdAt = part.transform.InverseTransformPoint(drop.transform.position);
        thrown._holdTurn = Quaternion.Inverse(part.transform.rotation) * drop.transform.rotation;
        thrown._holder = part.transform;
        // Stored on the drop's ZDO so other clients and later loads can rebuild the same hold.
        zdo.Set(HoldKey, thrown._holdPiece);
        zdo.Set(HoldPartHash, path);
        zdo.Set(HoldAtHash, thrown._holdAt);
        zdo.Set(HoldTurnHash, thrown._holdTurn);
    }

    // The part's path below its piece: each hop is the child's index in its parent.
    private static string PathOf(Transform part, Transform piece)
    {
        // Builds from the part upward, e.g. child 2 of a node that is child 0 of the piece gives
        // "0/2"; the piece itself gives "".
        string path = "";
        for (Transform up = part; up != null; up = up.parent)
        {
            if (up == piece)
            {
                return path;
            }

            string index = up.GetSiblingIndex().ToString(CultureInfo.InvariantCulture);
            path = path.Length == 0 ? index : index + "/" + path;
        }

        return null;
    }

    private static Transform PartAt(Transform piece, string path)
    {
        // Walks the path down from the piece; an empty path means the piece itself.
        Transform t = piece;
        if (string.IsNullOrEmpty(path))
        {
            return t;
        }

        foreach (string hop in path.Split('/'))
        {
            // A hop that fails to parse or falls outside the children, as when the piece now has
            // fewer children, yields null rather than a wrong part.
            if (t == null || !int.TryParse(hop, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) || i < 0 || i >= t.childCount)
            {
                return null;
            }

            t = t.GetChild(i);
        }

        return t;
    }

    private void FixedUpdate()
    {
        // Re-asserts kinematic on every physics step while standing, not only when Look changes
        // the flag.
        if (_stands && _body != null && !_body.isKinematic)
        {
            _body.isKinematic = true;
        }

        Follow();
    }

    private void Follow()
    {
        // Only the owner of the ZDO moves the drop.
        if (_holder == null || !_stands || _view == null || !_view.IsValid() || !_view.IsOwner())
        {
            return;
        }

        Vector3 at = _holder.TransformPoint(_holdAt);
        Quaternion turn = _holder.rotation * _holdTurn;
        Vector3 now = _body != null ? _body.position : transform.position;
        Quaternion heading = _body != null ? _body.rotation : transform.rotation;
        // Moves under 1 mm and 0.05 degrees are skipped.
        if ((at - now).sqrMagnitude < FollowStill * FollowStill && Quaternion.Angle(turn, heading) < FollowStillAngle)
        {
            return;
        }

        // A held body is kinematic, and a kinematic body will not take a transform set
        // outside the physics step; the physics interpolation turns that into jitter.
        if (_body != null && _body.isKinematic)
        {
            _body.MovePosition(at);
            _body.MoveRotation(turn);
        }
        else
        {
            transform.SetPositionAndRotation(at, turn);
        }
    }

    private void Look()
    {
        if (_view == null || !_view.IsValid())
        {
            return;
        }

        ZDO zdo = _view.GetZDO();
        if (_arrow && _drop != null)
        {
            _drop.m_autoPickup = MarksConfig.ArrowAutoPickup;
        }

        // Decided once per component, as soon as a local player exists; only the thrower's own
        // drops glow.
        if (!_glowDecided && Player.m_localPlayer != null)
        {
            _glowDecided = true;
            if (zdo.GetLong(ThrownWeapons.ThrowerHash) == Player.m_localPlayer.GetPlayerID())
            {
                MarksFx.Glow(transform, Vector3.up * 0.15f);
            }
        }

        bool stands = zdo.GetInt(ThrownWeapons.StandHash) != 0;
        bool chase = false;

        // chase is true while the held piece is still being waited for.
        if (stands && _holder == null && !_holdPiece.IsNone())
        {
            chase = !FindHolder(zdo);
        }

        // Nothing in reach of its sharp end to hold it: it was standing on the air.
        if (stands && !chase && _view.IsOwner() && !Supported())
        {
            zdo.Set(ThrownWeapons.StandHash, 0);
            stands = false;
        }

        // Kinematic is switched only when the flag actually changes.
        if (stands != _stands)
        {
            _stands = stands;
            if (_body != null)
            {
                _body.isKinematic = stands;
            }
        }
    }

    /// <summary>
    /// Returns true when the wait is over (holder found or hold given up), false to keep waiting.
    /// </summary>
    private bool FindHolder(ZDO zdo)
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_holdPiece) : null;
        if (go == null)
        {
            // The part's zone may simply not be loaded: wait for it a while before
            // letting the weapon go back to lying on the air.
            if (_holdSince < 0f) _holdSince = Time.time;
            // Gives up when the piece's ZDO no longer exists or after 10 s of waiting.
            if (ZDOMan.instance == null || ZDOMan.instance.GetZDO(_holdPiece) == null || Time.time - _holdSince > HoldWait)
            {
                _holdPiece = ZDOID.None;
                return true;
            }

            return false;
        }

        // If the path no longer resolves, the hold is cleared, and the support check then decides
        // whether the drop keeps standing.
        _holder = PartAt(go.transform, zdo.GetString(HoldPartHash, ""));
        if (_holder == null)
        {
            _holdPiece = ZDOID.None;
        }

        return true;
    }

    // Reach ahead from the sharp end: along the arrow's tip for arrows, forward for weapons.
    private bool Supported()
    {
        // Arrows aim along their tip direction turned into world space; weapons aim along their
        // forward axis.
        Vector3 fan = _arrow ? transform.rotation * _tipLocal : transform.forward;
        Vector3 from = transform.position;
        float reach = SupportReach;
        if (_arrow)
        {
            if (_tip < 0f)
            {
                _tip = ArrowHooks.Front(gameObject, fan);
            }

            from += fan * Mathf.Max(0f, _tip - TipBehind);
            reach = 0.5f;
        }

        if (_supportMask == 0)
        {
            _supportMask = LayerMask.GetMask(SupportLayers);
        }

        RaycastHit[] hits = SupportHits;
        int found = Physics.RaycastNonAlloc(from, fan, hits, reach, _supportMask);
        // A full buffer may mean more hits were cut off, so the cast is repeated without a limit.
        if (found == hits.Length)
        {
            hits = Physics.RaycastAll(from, fan, reach, _supportMask);
            found = hits.Length;
        }

        for (int i = 0; i < found; i++)
        {
            Collider c = hits[i].collider;
            // Hits on the drop's own colliders do not count as support.
            if (c != null && !c.transform.IsChildOf(transform))
            {
                return true;
            }
        }

        return false;
    }

    private static readonly string HoldKey = "vwc_hold";
    private static readonly int HoldPartHash = StringExtensionMethods.GetStableHashCode("vwc_hold_part");
    private static readonly int HoldAtHash = StringExtensionMethods.GetStableHashCode("vwc_hold_at");
    private static readonly int HoldTurnHash = StringExtensionMethods.GetStableHashCode("vwc_hold_turn");

    private const float LookEvery = 1f;
    private const float SupportReach = 1.6f;

    private const float TipBehind = 0.3f;
    private const float TipAhead = 0.2f;
    private const float HoldWait = 10f;
    private const float FollowStill = 0.001f;
    private const float FollowStillAngle = 0.05f;

    // The world, its colliders and the pieces; never the thrown items themselves.
    private static readonly string[] SupportLayers = { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain" };

    /// <summary>
    /// Zero means the mask is not yet built; it is filled lazily on first use.
    /// </summary>
    private static int _supportMask;
    /// <summary>
    /// A shared buffer of 16, used by Supported.
    /// </summary>
    private static readonly RaycastHit[] SupportHits = new RaycastHit[16];
    private ZNetView _view;
    private ItemDrop _drop;
    private bool _arrow;
    private Rigidbody _body;
    private bool _stands;
    private bool _glowDecided;
    private Vector3 _tipLocal = Vector3.back;
    /// <summary>
    /// Negative means the arrow's front has not been measured yet.
    /// </summary>
    private float _tip = -1f;
    private Transform _holder;
    private Vector3 _holdAt;
    private ZDOID _holdPiece = ZDOID.None;
    private Quaternion _holdTurn = Quaternion.identity;
    /// <summary>
    /// Negative means no wait for the hold piece has started.
    /// </summary>
    private float _holdSince = -1f;
}
