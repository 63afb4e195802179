/*
 * Builds one scene object for each keeper of the client's world. The whole set is rebuilt whenever
 * the world instance changes, and it is removed when play stops. The objects are kept in the same
 * order as world.Keepers, so a keeper's index also finds its object for NameSpot. Aimed works from
 * the world's keeper data alone: it tests a fixed body box for each keeper against a ray.
 */
using System.Collections.Generic;
using Vellevan;
using Vellevan.Core;
using UnityEngine;

namespace Vellevan
{
    public sealed class KeepersView : MonoBehaviour
    {
        public Game game;

        public Puppets puppets;

        private readonly List<Transform> shown = new List<Transform>();
        /// <summary>
        /// The world the current objects were built for. It is compared by reference, so a new
        /// World object triggers a full rebuild even if its keepers match.
        /// </summary>
        private World madeFor;

        public int Count => shown.Count;

        private void LateUpdate()
        {
            if (game == null || !game.Playing)
            {
                if (madeFor != null)
                {
                    Clear();
                }
                return;
            }
            if (madeFor != game.Client.World)
            {
                Make(game.Client.World);
            }
        }

        private void Clear()
        {
            foreach (var gone in shown)
            {
                // Unity's bool check skips objects that were already destroyed elsewhere, for
                // example with their parent.
                if (gone)
                {
                    Destroy(gone.gameObject);
                }
            }
            shown.Clear();
            madeFor = null;
        }

        private void Make(World world)
        {
            Clear();
            madeFor = world;
            // Index i here becomes index i in shown, which is the pairing NameSpot and Count rely
            // on.
            for (var i = 0; i < world.Keepers.Count; i++)
            {
                var keeper = world.Keepers[i];
                // When puppets is unset, an empty named GameObject is made instead, so positions
                // and name spots still work.
                var man = puppets
                    ? puppets.Standing(keeper.Look, "Keeper " + keeper.Name, keeper.Holds)
                    : new GameObject("Keeper " + keeper.Name).transform;
                man.SetParent(transform, true);
                man.SetPositionAndRotation(
                    SceneOrigin.Of(keeper.X, keeper.Y, keeper.Z),
                    Quaternion.Euler(0, keeper.Yaw * 360f / 4096f, 0));
                shown.Add(man);
            }
        }

        /// Where a keeper's name goes, if there is one: the spot above its head.
        public bool NameSpot(int keeper, out Vector3 spot)
        {
            spot = default;
            if (keeper < 0 || keeper >= shown.Count || !shown[keeper])
            {
                return false;
            }
            spot = shown[keeper].position + Vector3.up * 2.15f;
            return true;
        }

        /// The keeper whose body stands nearest along an eye's look, within reach (or
        /// -1 when there is none).
        public static int Aimed(World world, Vector3 eye, Vector3 way, float reach)
        {
            return Aimed(world, eye, way, reach, out _);
        }

        /// ... said with how far away that is.
        public static int Aimed(World world, Vector3 eye, Vector3 way, float reach, out float distance)
        {
            var nearest = -1;
            // Starts at reach, so only hits no farther than reach are taken; with no hit at all,
            // distance comes back as reach and the result is -1.
            var along = reach;
            for (var i = 0; i < world.Keepers.Count; i++)
            {
                var keeper = world.Keepers[i];
                // The body box is 0.7 wide on x and z, centred on the keeper, and 1.9 tall, rising
                // from the keeper's Y.
                const float half = 0.35f;
                var min = new Vector3(Fix.ToFloat(keeper.X) - half, Fix.ToFloat(keeper.Y),
                    Fix.ToFloat(keeper.Z) - half);
                var max = new Vector3(Fix.ToFloat(keeper.X) + half, Fix.ToFloat(keeper.Y) + 1.9f,
                    Fix.ToFloat(keeper.Z) + half);
                var box = new Bounds((min + max) / 2f, max - min);
                // The <= comparison means that when two boxes are hit at the same distance, the
                // later keeper in the list wins.
                if (box.IntersectRay(new Ray(eye, way), out var hit) && hit <= along)
                {
                    along = hit;
                    nearest = i;
                }
            }
            distance = along;
            return nearest;
        }
    }
}
