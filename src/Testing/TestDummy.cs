using System;
using BepInEx.Configuration;
using UnityEngine;

namespace FocusFollowedPlayer.Testing
{
    /// LOCAL dummy target for quick testing: a floating pink capsule in the world that
    /// NOBODY ELSE SEES -- it does not exist on the server, is not serialized, is not
    /// a character and has no collider.
    public static class TestDummy
    {
        public static ConfigEntry<bool> Wander;     // default false => stays exactly where spawned
        private static GameObject _go;
        private static Material _mat;

        /// <summary>
        /// Active, Transform and Position all depend on _go, so they turn false or null the moment
        /// Remove runs.
        /// </summary>
        public static bool Active { get { return _go != null; } }
        public static Transform Transform { get { return _go != null ? _go.transform : null; } }
        /// World position; Vector3.zero while no dummy exists.
        public static Vector3 Position { get { return _go != null ? _go.transform.position : Vector3.zero; } }

        public static void Bind(ConfigFile cfg)
        {
            Wander = cfg.Bind("Testing", "DummyWanders", false,
                "TEST ONLY: the dummy walks in a circle (radius 15 m) around its spawn point, "
              + "to test arrow smoothing.");
        }

        public static void SpawnAtPlayer(float forwardMeters)
        {
            var p = Player.m_localPlayer;
            if (p == null) { FFLog.Warn("TestDummy: no local player, cannot spawn"); return; }
            var t = p.transform;
            SpawnAt(t.position + t.forward * forwardMeters);
        }

        public static void SpawnAt(Vector3 pos)
        {
            // Only one dummy exists at a time; a new spawn first destroys the old object and its
            // material.
            Remove();
            var zs = ZoneSystem.instance;
            // Raised to ground height when the zone system exists, so a spawn point under terrain
            // is lifted out.
            if (zs != null) pos.y = Mathf.Max(pos.y, zs.GetGroundHeight(pos));
            pos.y += 0.9f;                                       // float a little above ground

            _go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            _go.name = "TestDummy_FFP";
            var coll = _go.GetComponent("Collider");
            if (coll != null) UnityEngine.Object.Destroy(coll);  // local only: no collider / interactions
            var mr = _go.GetComponent<MeshRenderer>();
            // .material (not .sharedMaterial): a private copy for this object only; destroyed on Remove.
            _mat = mr.material;
            _mat.color = new Color(1f, 0.2f, 0.8f, 1f);  // pink
            _go.transform.position = pos;

            var mover = _go.AddComponent<DummyMover>();
            // Origin is the raised spawn point, so wandering circles at the same height.
            mover.Origin = pos;
            FFLog.Verbose("TestDummy: spawned at " + pos);
            FollowManager.Notify("Test dummy spawned");
        }

        public static void Remove()
        {
            if (_go != null) { UnityEngine.Object.Destroy(_go); FFLog.Verbose("TestDummy: removed"); }
            if (_mat != null) UnityEngine.Object.Destroy(_mat);
            _go = null;
            _mat = null;
        }

        /// Move the PLAYER the given distance sideways (world +X) from the dummy.
        public static void TeleportAwayFromDummy(float meters)
        {
            if (!Active) { FollowManager.Notify("Spawn the dummy first"); return; }
            // Rotating forward by 90 degrees yaw gives world +X, regardless of which way the
            // player faces.
            Vector3 dir = UnityEngine.Quaternion.Euler(0f, 90f, 0f) * Vector3.forward;  // 90 deg side step
            TeleportPlayer(Position + dir * meters);
        }

        /// Teleport the player back near the dummy (3 m behind it, world -Z).
        public static void TeleportToDummy()
        {
            if (!Active) { FollowManager.Notify("Spawn the dummy first"); return; }
            TeleportPlayer(Position + Vector3.back * 3f);
        }

        private static void TeleportPlayer(Vector3 target)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var zs = ZoneSystem.instance;
            float ground = zs != null ? zs.GetGroundHeight(target) : target.y;
            // Lands 1 m above the higher of ground and water, so the player never ends up under
            // the sea; without a zone system water is taken as 0.
            target.y = Mathf.Max(ground, zs != null ? zs.m_waterLevel : 0f) + 1f;
            FFLog.Verbose("TestDummy: teleporting player to " + target);
            p.TeleportTo(target, p.transform.rotation, true);
        }

        /// Distance player<->dummy for the live readout; -1 while no dummy/player.
        public static float DistanceFromPlayer()
        {
            var p = Player.m_localPlayer;
            if (!Active || p == null) return -1f;
            // Always non-negative when both exist, so -1 can serve as the missing marker.
            return Vector3.Distance(p.transform.position, Position);
        }
    }

    /// Moves the dummy in a big circle around its spawn point so smoothing of the
    /// arrow direction can be observed (only while the toggle is on).
    public class DummyMover : MonoBehaviour
    {
        public Vector3 Origin;
        private const float Radius = 15f;
        private const float Speed = 0.2f;                     // rad/s

        private void Update()
        {
            try
            {
                if (TestDummy.Wander == null || !TestDummy.Wander.Value) return;
                // At 0.2 rad/s one lap takes about 31 s, roughly 3 m/s along a 15 m radius; the
                // angle comes from Time.time, not from when wandering was switched on.
                float a = Time.time * Speed;
                Vector3 next = Origin + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Radius;
                transform.position = next;
            }
            catch (Exception e) { FFLog.ErrorThrottled("DummyMover.Update", "Dummy update failed", e, 10f); }
        }
    }
}
