// Stand-in for RoR2.EntityStateMachine: not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class EntityStateMachine : MonoBehaviour
    {
        public struct CommonComponentCache
        {
            public CharacterBody characterBody; public CharacterMotor characterMotor; public CharacterDirection characterDirection;
            public InputBankTest inputBank; public SkillLocator skillLocator;
            public CommonComponentCache(GameObject g)
            {
                characterBody = g.GetComponent<CharacterBody>(); characterMotor = g.GetComponent<CharacterMotor>();
                characterDirection = g.GetComponent<CharacterDirection>(); inputBank = g.GetComponent<InputBankTest>();
                skillLocator = g.GetComponent<SkillLocator>();
            }
        }

        public string customName;
        public SerializableEntityStateType initialStateType = new SerializableEntityStateType(typeof(Idle));
        public SerializableEntityStateType mainStateType = new SerializableEntityStateType(typeof(Idle));
        [NonSerialized] public CommonComponentCache commonComponents;
        [NonSerialized] EntityState _state, _next;
        [NonSerialized] bool started;
        public EntityState state => _state;
        public EntityState nextState => _next;

        public static EntityStateMachine FindByCustomName(GameObject g, string name)
        {
            if (!g) return null;
            foreach (var m in g.GetComponents<EntityStateMachine>()) if (m.customName == name) return m;
            return null;
        }

        void Awake() { commonComponents = new CommonComponentCache(gameObject); }
        void Start()
        {
            started = true;
            if (_state == null && _next == null) SetState(Instantiate(initialStateType) ?? Instantiate(mainStateType) ?? new Idle());
        }

        /// <summary>
        /// The real machine creates states through EntityStateCatalog, which also fills their
        /// fields from the state's configuration. This stub only calls the parameterless
        /// constructor, so such fields keep their defaults.
        /// </summary>
        static EntityState Instantiate(SerializableEntityStateType t) => t.stateType != null && typeof(EntityState).IsAssignableFrom(t.stateType) && !t.stateType.IsAbstract ? (EntityState)Activator.CreateInstance(t.stateType) : null;

        // A pending state (SetNextState) is entered at the start of the next fixed step; fixedAge advances before the state's FixedUpdate.
        void FixedUpdate()
        {
            if (!started) return;
            if (_next != null) SetState(_next);
            if (_state == null) return;
            _state.fixedAge += Time.fixedDeltaTime;
            _state.FixedUpdate();
        }
        void Update()
        {
            if (_state == null) return;
            _state.age += Time.deltaTime;
            _state.Update();
        }
        void OnDestroy() { if (_state != null) { var s = _state; _state = null; s.OnExit(); } }

        public void SetNextState(EntityState newNextState) { if (newNextState == null) return; newNextState.outer = this; _next = newNextState; }
        public void SetNextStateToMain() => SetNextState(Instantiate(mainStateType) ?? new Idle());
        public void SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority) { if (CanInterruptState(interruptPriority)) SetNextState(newNextState); }
        public bool CanInterruptState(InterruptPriority interruptPriority) => ((_next ?? _state)?.GetMinimumInterruptPriority() ?? InterruptPriority.Any) <= interruptPriority;
        public bool IsInMainState() => _state != null && _state.GetType() == mainStateType.stateType;
        public bool HasPendingState() => _next != null;

        // Enters the state at once. The entered state is then written with OnSerialize and read back with OnDeserialize into a fresh
        // instance, as a pure client would receive it; that copy is discarded.
        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            _next = null;
            newState.outer = this;
            var old = _state;
            _state = null;
            old?.OnExit();
            _state = newState;
            newState.OnEnter();
            // In the real class, a networked machine sends the entered state to its peers, where
            // OnDeserialize runs on a new instance. This stub has no networking and runs both
            // sides locally.
            if (_state == newState) Replicate(newState);
        }

        internal static void Replicate(EntityState s)
        {
            var w = new NetworkWriter();
            s.OnSerialize(w);
            var copy = (EntityState)Activator.CreateInstance(s.GetType());
            copy.OnDeserialize(new NetworkReader(w.ToArray()));
        }
    }
}
