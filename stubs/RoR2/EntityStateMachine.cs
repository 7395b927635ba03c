// Stand-in for the game's (RoR2's) entity state machine: our own plain code written from the
// plug-in's calls, not the game's.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType mainStateType;
        EntityState nextState;

        public EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        EntityState MainState() => mainStateType.stateType is { } type ? (EntityState)System.Activator.CreateInstance(type) : new Idle();

        public void SetNextState(EntityState newNextState) => nextState = newNextState;
        public void SetNextStateToMain() => nextState = MainState();

        void SetState(EntityState newState)
        {
            nextState = null;
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        /// <summary>
        /// This stub enters the main state in Awake, unlike the game's machine, which has a
        /// separate initial state type that it enters in Start.
        /// </summary>
        void Awake()
        {
            if (state == null) SetState(MainState());
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() => state?.Update();
    }
}
