// Stand-in of Unity's ParticleSystem: no particles; it holds the settings of its main module.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        private ParticleSystemStopAction _stopAction = ParticleSystemStopAction.None;

        public MainModule main => new MainModule(this);

        // Unity's module structs write straight through to their system.
        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) { _system = system; }

            public ParticleSystemStopAction stopAction { get => _system._stopAction; set => _system._stopAction = value; }
        }
    }
}
