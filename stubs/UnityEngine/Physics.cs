// Stand-in for Unity's physics types (UnityEngine): a rigidbody whose velocity forces change and
// the frame driver moves by, and a physic material that only carries its name.
namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            velocity += mode switch
            {
                ForceMode.Force => force / mass * Time.deltaTime,
                ForceMode.Acceleration => force * Time.deltaTime,
                ForceMode.Impulse => force / mass,
                _ => force
            };
        }
    }

    public sealed class PhysicMaterial : Object
    {
        public PhysicMaterial(string name)
        {
            this.name = name;
        }
    }
}
