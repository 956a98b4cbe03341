using UnityEngine;

namespace ValheimClassObelisk.Fx;
/// <summary>Where a character is, and how big, straight from its capsule collider.
/// Nothing here assumes a person: a Troll's capsule and centre are just bigger.</summary>
internal struct Body
{
    public Vector3 Centre;
    public float Radius, Height;
    /// <summary>Height relative to 1.8m, clamped to 0.6 - 2.5.</summary>
    public float Scale;

    /// <summary>
    /// With no capsule, a 0.8 × 1.8 × 0.8 box is used, centred a metre above the character, or
    /// above the origin for null.
    /// </summary>
    public static Body Of(Character character)
    {
        var capsule = character != null ? character.GetComponent<CapsuleCollider>() : null;
        var bounds = capsule != null
            ? capsule.bounds
            : new Bounds((character != null ? character.transform.position : Vector3.zero) + Vector3.up, new Vector3(0.8f, 1.8f, 0.8f));
        // A 3.6 m capsule gives Scale 2. Radius is kept to 0.2-3 and Height to 0.4-8 whatever the
        // collider says.
        return new Body
        {
            Centre = bounds.center,
            Radius = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z), 0.2f, 3f),
            Height = Mathf.Clamp(bounds.size.y, 0.4f, 8f),
            Scale = Mathf.Clamp(bounds.size.y / 1.8f, 0.6f, 2.5f),
        };
    }

    /// <summary>A random point within the body's volume, for dust motes etc.</summary>
    public Vector3 RandomPoint()
    {
        // The 0.7 spans keep even the corners at 0.99 of Radius from the axis. Vertically it
        // covers the middle 80% of the height.
        return Centre + new Vector3(
            Random.Range(-0.7f, 0.7f) * Radius,
            Random.Range(-0.4f, 0.4f) * Height,
            Random.Range(-0.7f, 0.7f) * Radius);
    }

    /// <summary>A random point on the body's surface (cylinder), for leaks and bursts.</summary>
    public Vector3 SurfacePoint()
    {
        float angle = Random.value * Mathf.PI * 2f;
        return Centre + new Vector3(
            Mathf.Cos(angle) * Radius * 0.85f,
            Random.Range(-0.4f, 0.4f) * Height,
            Mathf.Sin(angle) * Radius * 0.85f);
    }

    /// <summary>A box filling a fraction of the body, for wrap effects.</summary>
    public Vector3 Box(float fill = 0.75f)
    {
        // With Radius 0.4, Height 1.8 and the default fill, the box is 0.6 × 1.35 × 0.6.
        return new Vector3(Radius * 2f * fill, Height * fill, Radius * 2f * fill);
    }
}
