// Stand-in for Unity: the navigation types. No mesh is baked: the whole ground plane counts as walkable.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        // Every point lies on the stand-in's navmesh, so the sample is the point itself.
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = p };
            return true;
        }
    }

    // Walks straight toward its destination at its speed on the ground plane, once per frame.
    public class NavMeshAgent : Behaviour
    {
        public bool autoBraking = true;
        public float acceleration = 8f, angularSpeed = 120f, height = 2f, radius = 0.5f, speed = 3.5f, stoppingDistance;
        public bool hasPath { get; private set; }
        public bool isOnNavMesh => enabled;
        private Vector3 _velocity, _destination;
        private bool _steered; // velocity or Move came from the caller since the last step
        public Vector3 velocity { get => _velocity; set { _velocity = value; _steered = true; } }

        public bool SetDestination(Vector3 p) { _destination = p; hasPath = true; return true; }
        public void ResetPath() { hasPath = false; }
        public void Move(Vector3 offset) { transform.position += offset; _steered = true; }

        public bool Warp(Vector3 p)
        {
            transform.position = p;
            hasPath = false;
            _velocity = Vector3.zero;
            return true;
        }

        private void Update()
        {
            bool steered = _steered;
            _steered = false;
            if (!hasPath) { if (!steered) _velocity = Vector3.zero; return; }
            var pos = transform.position;
            var to = _destination - pos; to.y = 0f;
            float dist = to.magnitude, step = speed * Time.deltaTime;
            if (dist <= Mathf.Max(stoppingDistance, step))
            {
                if (dist <= step) transform.position = new Vector3(_destination.x, pos.y, _destination.z);
                hasPath = false;
                _velocity = Vector3.zero;
                return;
            }
            // A velocity the caller set this frame (zero pins a stunned unit) overrides the steering.
            if (!steered) _velocity = to * (speed / dist);
            transform.position = pos + _velocity * Time.deltaTime;
        }
    }
}
