/*
 * Moves a character body to a position on the machine with authority over it. Move teleports
 * directly when called there; otherwise the server broadcasts this message to every client, and
 * only the client holding authority applies it, also recording an arrival point and optionally
 * playing a landing pose. Init registers the message type with NetworkingAPI.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    // Whoever owns the body applies the move; others ask via the host.
    public sealed class OwnerMove10 : INetMessage
    {
        public NetworkInstanceId body;
        public Vector3 position;
        public bool pose;

        public OwnerMove10() { }

        public static void Init() => NetworkingAPI.RegisterMessageType<OwnerMove10>();

        public static void Move(CharacterBody b, Vector3 position, bool pose)
        {
            if (!b) return;
            // The direct path only teleports and stops the body; arrival and pose are set only on
            // the message path.
            if (Util.HasEffectiveAuthority(b.gameObject))
            {
                TeleportHelper.TeleportBody(b, position);
                if (b.characterMotor) b.characterMotor.velocity = Vector3.zero;
                Kit.Log("RAIJIN_MOVE local " + position);
                return;
            }
            // A client without authority cannot relay the request, so nothing happens there.
            if (!NetworkServer.active) return;
            new OwnerMove10 { body = b.netId, position = position, pose = pose }.Send(NetworkDestination.Clients);
            Kit.Log("RAIJIN_MOVE owner_request " + position + " body=" + b.netId.Value);
        }

        public void Serialize(NetworkWriter w) { w.Write(body); w.Write(position); w.Write(pose); }
        public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); position = r.ReadVector3(); pose = r.ReadBoolean(); }

        public void OnReceived()
        {
            var o = Util.FindNetworkObject(body);
            if (!o || !Util.HasEffectiveAuthority(o)) return;
            var b = o.GetComponent<CharacterBody>();
            if (!b || !b.healthComponent || !b.healthComponent.alive) return;
            b.GetComponent<WallRun>()?.DetachForTeleport();
            TeleportHelper.TeleportBody(b, position);
            if (b.characterMotor) b.characterMotor.velocity = Vector3.zero;
            // Subtracts the body's origin-to-feet offset, measured after the teleport, giving the
            // point stored as the arrival.
            var landing = position - (b.transform.position - b.footPosition);
            var t = Kit.Runtime(b);
            t.arrival = true;
            t.arrivalPoint = landing;
            if (pose)
            {
                var v = b.modelLocator && b.modelLocator.modelTransform ? b.modelLocator.modelTransform.GetComponentInChildren<Visual>() : null;
                // A running skill keeps control of the animation; otherwise the pose is locked for
                // 0.25 s.
                if (v && !v.skillOverride)
                {
                    v.Play(b.characterMotor && b.characterMotor.isGrounded ? "Land_Heavy" : "Air_Apex", 1.2f, 0f, true, 0.03f);
                    v.lockUntil = Time.time + 0.25f;
                }
            }
            Kit.Log("RAIJIN_MOVE owner_applied " + position + " now=" + b.transform.position);
        }
    }
}
