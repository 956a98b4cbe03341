using System;

namespace ValheimClassObelisk.Marks;

/// <summary>
/// Choosing a bone's long axis and its drawn thickness, as plain numbers.
/// </summary>
internal static class JointAxes
{
    /// <summary>
    /// The axis (0 = x, 1 = y, 2 = z) with the largest absolute value.
    /// </summary>
    public static int Largest(float x, float y, float z)
    {
        float ax = Math.Abs(x);
        float ay = Math.Abs(y);
        float az = Math.Abs(z);
        // Ties go to x, then y: (1, −1, 0.5) gives 0.
        if (ax >= ay && ax >= az)
        {
            return 0;
        }

        return ay >= az ? 1 : 2;
    }

    /// <summary>
    /// How thick to draw a bone: a share of its length, but never thinner than the least world size
    /// once the bone's own scale is divided out.
    /// </summary>
    public static float Radius(float length, float share, float boneScale, float leastWorld)
    {
        // A scale of (near) zero is treated as one.
        float divisor = Math.Abs(boneScale) > 1e-6f ? Math.Abs(boneScale) : 1f;
        // Example: length 0.2, share 0.1, scale 0.01, least 0.02 gives max(2, 0.02) = 2 local
        // units, which is 0.02 in the world.
        return Math.Max(leastWorld / divisor, length * share);
    }

    /// <summary>
    /// The swing axis of a joint whose twist runs along <paramref name="twist"/>: whichever of the
    /// other two axes has the larger absolute value.
    /// </summary>
    public static int Swing(int twist, float x, float y, float z)
    {
        float[] places = { Math.Abs(x), Math.Abs(y), Math.Abs(z) };
        int swing = -1;
        for (int axis = 0; axis < 3; axis++)
        {
            // A strict > gives ties to the lower axis. (0.3, 0.9, −0.3) with twist 1 gives 0.
            if (axis != twist && (swing < 0 || places[axis] > places[swing]))
            {
                swing = axis;
            }
        }

        return swing;
    }
}
