namespace ValheimClassObelisk.Marks;

/// <summary>
/// How heavy a body is, estimated from the volume of simple shapes.
/// </summary>
internal static class BodyWeight
{
    /// <summary>Kilograms of body to the cubic metre.</summary>
    private const float KgPerCubicMetre = 1000f;

    /// <summary>
    /// 4.1887902 is 4π/3, so a radius of 1 gives 4.19 m³.
    /// </summary>
    public static float Sphere(float radius) =>
        4.1887902f * radius * radius * radius;

    /// <summary>Unsigned, because what is needed is bulk.</summary>
    public static float Box(float x, float y, float z) =>
        System.Math.Abs(x * y * z);

    /// <summary>A capsule along one axis: a sphere for the two ends and a cylinder between them.</summary>
    public static float Capsule(float radius, float height)
    {
        // A height under two radii leaves only the sphere. Example: radius 0.5, height 2 gives
        // 0.524 + 0.785 = 1.31 m³, about 1309 kg.
        float cylinder = System.Math.Max(0f, height - 2f * radius);
        return Sphere(radius) + 3.1415927f * radius * radius * cylinder;
    }

    public static float Kg(float cubicMetres) => cubicMetres * KgPerCubicMetre;
}
