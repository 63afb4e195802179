using System;
using UnityEngine;
using Vellevan.Core;

namespace Vellevan
{
    /// <summary>
    /// The world the view is drawn in goes with the player instead of staying still.
    /// <para>
    /// Far from the centre a <c>float</c> no longer holds distinct positions near the player,
    /// so the scene is placed by distance from an offset that follows the player instead.
    /// <see cref="Of"/> subtracts <see cref="X"/>/<see cref="Z"/> before a position ever becomes
    /// a <c>float</c>, so every drawn position stays small however far out the game is.
    /// </para>
    /// <para>
    /// <see cref="WorldRoot"/> moves everything under it by the offset, and the offset is
    /// handed to the shaders as a global.
    /// </para>
    /// </summary>
    public static class SceneOrigin
    {
        /// <summary>Step of the offset in blocks; the offset's X/Z are always multiples of this.</summary>
        public const int Area = 512;

        static readonly int OriginId = Shader.PropertyToID("_VellevanOrigin");

        /// <summary>The offset in blocks, whole so it never moves anything by a fraction.</summary>
        public static int X { get; private set; }
        public static int Z { get; private set; }

        /// <summary>Where the world's own frame sits in the scene.</summary>
        public static Vector3 Offset => new Vector3(-X, 0, -Z);

        /// <summary>
        /// Raised when the offset changes, with the shift applied to the scene.
        /// </summary>
        public static event Action<Vector3> Moved;

        /// <summary>
        /// Where the fixed-point position is drawn this frame: the offset is taken off in
        /// fixed point before the conversion to <c>float</c>.
        /// </summary>
        public static Vector3 Of(long fx, long fy, long fz) =>
            new Vector3(Fix.ToFloat(fx - ((long)X << 16)), Fix.ToFloat(fy), Fix.ToFloat(fz - ((long)Z << 16)));

        public static Vector3 Of(in MotionState m) => Of(m.X, m.Y, m.Z);

        /// <summary>
        /// A block coordinate into this scene frame — the same subtraction as <see cref="Of"/>.
        /// </summary>
        public static Vector3 OfBlocks(float x, float y, float z) => new Vector3(x - X, y, z - Z);

        public static Vector3 OfBlocks(Vector3 world) => new Vector3(world.x - X, world.y, world.z - Z);

        /// <summary>The inverse of <see cref="OfBlocks(Vector3)"/> — back to world block coordinates.</summary>
        public static Vector3 ToWorld(Vector3 scene) => new Vector3(scene.x + X, scene.y, scene.z + Z);

        /// <summary>
        /// Follow a position: once it is more than <see cref="Area"/> blocks from the offset on
        /// either axis, the offset snaps down to the multiple of <see cref="Area"/> it lies in.
        /// </summary>
        public static void Follow(long fx, long fz)
        {
            // An arithmetic shift floors toward negative infinity, so -0.5 blocks gives -1, not 0.
            long ix = fx >> 16, iz = fz >> 16;              // floor, as longs: fx may be negative
            // Within Area of the offset on both axes nothing moves, so the offset only changes
            // after a walk of more than 512 blocks.
            if (Math.Abs(ix - X) <= Area && Math.Abs(iz - Z) <= Area) return;

            // Snaps to the multiple of Area at or below the position: block 1300 gives 1024, block
            // -1 gives -512.
            int nx = (int)(FloorDiv(ix, Area) * Area), nz = (int)(FloorDiv(iz, Area) * Area);
            // The shift is old minus new offset, the amount scene positions must move to stay at
            // the same world place.
            var shift = new Vector3(X - nx, 0, Z - nz);
            // The offset is set before Moved fires, so handlers reading Offset see the new value.
            X = nx; Z = nz;
            Shader.SetGlobalVector(OriginId, new Vector4(X, 0, Z, 0));
            Moved?.Invoke(shift);
        }

        /// <summary>
        /// Move every direct child of <paramref name="root"/> that is not a <see cref="WorldRoot"/> by
        /// <paramref name="shift"/>.
        /// </summary>
        public static void ShiftChildren(Transform root, Vector3 shift)
        {
            if (!root) return;
            foreach (Transform child in root)
                if (!child.GetComponent<WorldRoot>()) child.position += shift;
        }

        /// <summary>
        /// Back to the origin: the shift that brings the scene here removes the offset.
        /// </summary>
        public static void Reset()
        {
            if (X == 0 && Z == 0)
            {
                // Even with no offset the shader global is written, so it never keeps a value from
                // a previous session.
                Shader.SetGlobalVector(OriginId, Vector4.zero);
                return;
            }

            // Going back to zero moves scene positions by the old offset.
            var shift = new Vector3(X, 0, Z);
            X = 0;
            Z = 0;
            Shader.SetGlobalVector(OriginId, Vector4.zero);
            Moved?.Invoke(shift);
        }

        /// <summary>
        /// Floors toward negative infinity for negative a; plain division would round -1 / 512 up
        /// to 0.
        /// </summary>
        static long FloorDiv(long a, long b) => a >= 0 ? a / b : -((-a + b - 1) / b);
    }

    /// <summary>
    /// Lets <see cref="SceneOrigin"/> follow the player while a game is being played: the
    /// held pose of the local player when there is one, the client's motion state otherwise.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class SceneOriginFollow : MonoBehaviour
    {
        public Game game;

        /// <summary>
        /// Starts every session at offset zero so positions from a previous game do not carry over.
        /// </summary>
        void Awake() => SceneOrigin.Reset();

        void Update()
        {
            var client = game ? game.Client : null;
            if (client == null || !game.Playing) return;

            // The held pose is in blocks as float; it is floored and turned into 16.16 fixed point
            // to match the motion state.
            if (game.player && game.player.HeldAt is Pose p)
            {
                var at = p.position;
                SceneOrigin.Follow((long)System.Math.Floor((double)at.x) << 16,
                                   (long)System.Math.Floor((double)at.z) << 16);
                return;
            }

            var m = client.State.Motion;
            SceneOrigin.Follow(m.X, m.Z);
        }

        /// <summary>
        /// Leaves the offset at zero for whatever is shown after this object goes.
        /// </summary>
        void OnDestroy() => SceneOrigin.Reset();
    }

    /// <summary>
    /// Carries the view along with <see cref="SceneOrigin"/>: its transform always sits at
    /// <see cref="SceneOrigin.Offset"/>.
    /// </summary>
    [DefaultExecutionOrder(-40)]
    public sealed class WorldRoot : MonoBehaviour
    {
        void OnEnable()
        {
            // Taking the offset at enable means a root enabled after a move is still placed
            // correctly.
            transform.position = SceneOrigin.Offset;
            SceneOrigin.Moved += Moved;
        }

        void OnDisable() => SceneOrigin.Moved -= Moved;

        /// <summary>
        /// Reads the current offset rather than adding the shift, so missed events cannot leave the
        /// root out of place.
        /// </summary>
        void Moved(Vector3 shift) => transform.position = SceneOrigin.Offset;
    }
}
