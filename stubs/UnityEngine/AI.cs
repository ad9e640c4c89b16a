// Stand-in for the Unity engine's NavMeshAgent: it keeps its destination and settings; with no
// navigation mesh here it moves nothing by itself.
namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        public bool updatePosition = true;
        public bool updateRotation = true;
        public float speed = 3.5f;

        public Vector3 destination { get; private set; }

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            return true;
        }
    }
}
