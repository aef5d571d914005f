// Stand-in for UnityEngine RaycastHit, LayerMask, QueryTriggerInteraction: not the real UnityEngine; written for the TobiramaSenju plugin's host example.

namespace UnityEngine
{
    // UseGlobal follows Physics.queriesHitTriggers (default true: triggers are hit).
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal; internal float m_Distance; internal Collider m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
    }

    public partial struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
    }
}
