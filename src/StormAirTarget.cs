/*
 * Each physics step, while owner and body both exist, passes PreviewTest.SetFoot a point 0.9 units
 * ahead of the owner's feet and copies the owner's velocity.
 */
using UnityEngine;
using RoR2;
namespace TobiramaSenju {
    public class StormAirTarget:MonoBehaviour {
        public CharacterBody owner;CharacterBody body;
        void Awake(){body=GetComponent<CharacterBody>();}
        void FixedUpdate(){if(owner&&body){PreviewTest.SetFoot(body,owner.footPosition+owner.characterDirection.forward*.9f);body.characterMotor.velocity=owner.characterMotor.velocity;}}
    }
}
