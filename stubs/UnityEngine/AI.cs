// Stand-in for UnityEngine.AI: a flat navmesh (a floor plane without walls) and agents walking on it.
namespace UnityEngine.AI;

public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

public struct NavMeshHit
{
    public Vector3 position { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public int mask { get; set; }
    public bool hit { get; set; }
}

public sealed class NavMeshPath
{
    internal Vector3[] m_Corners = new Vector3[0];
    public Vector3[] corners => (Vector3[])m_Corners.Clone();
    public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
}

public static class NavMesh
{
    public const int AllAreas = -1;
    /// <summary>Stand-in-only: height of the flat floor the navmesh covers (the level sets it).</summary>
    public static float FloorHeight = 0f;
    internal static Vector3 Project(Vector3 p) => new(p.x, FloorHeight, p.z);
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        var d = Mathf.Abs(sourcePosition.y - FloorHeight);
        hit = d <= maxDistance ? new NavMeshHit { position = Project(sourcePosition), normal = Vector3.up, distance = d, mask = 1, hit = true } : new NavMeshHit { position = Vector3.positiveInfinity, distance = Mathf.Infinity };
        return hit.hit;
    }
    /// <summary>No walls: the ray always reaches its target.</summary>
    public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
    {
        hit = new NavMeshHit { position = Project(targetPosition), normal = Vector3.zero, distance = Vector3.Distance(Project(sourcePosition), Project(targetPosition)), mask = 1 };
        return false;
    }
    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        // The area mask is ignored and the path is always the straight segment between the two
        // projected points, reported complete, unlike Unity, which searches the navmesh and can
        // return false.
        path.m_Corners = new[] { Project(sourcePosition), Project(targetPosition) };
        path.status = NavMeshPathStatus.PathComplete;
        return true;
    }
}

/// <summary>Walks straight to its destination over the flat floor at its speed, in game time.</summary>
public sealed class NavMeshAgent : Behaviour, IEngineTick
{
    /// <summary>
    /// Only speed, angularSpeed, stoppingDistance, baseOffset and the update flags have any effect
    /// in this stub: acceleration, autoBraking, radius, height and areaMask are ignored, so the
    /// agent moves at full speed from the first frame, unlike Unity, which accelerates and brakes.
    /// </summary>
    public float speed = 3.5f, angularSpeed = 120f, acceleration = 8f, stoppingDistance, radius = 0.5f, height = 2f, baseOffset;
    public bool updatePosition = true, updateRotation = true, autoBraking = true;
    public int areaMask = -1;
    [System.NonSerialized] Vector3 m_Destination, m_Next, m_Velocity, m_LastSet;
    [System.NonSerialized] bool m_HasPath, m_Stopped;
    public Vector3 destination { get => m_Destination; set => SetDestination(value); }
    public bool hasPath => m_HasPath;
    /// <summary>
    /// A path is ready at once in this stub, so pathPending is always false and pathStatus always
    /// PathComplete, unlike Unity, which computes paths over frames and can report partial or
    /// invalid ones.
    /// </summary>
    public bool pathPending => false;
    public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
    public bool isOnNavMesh => m_Live;
    public bool isStopped { get => m_Stopped; set => m_Stopped = value; }
    public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
    public Vector3 nextPosition { get => m_Next; set => m_Next = NavMesh.Project(value); }
    public Vector3 steeringTarget => m_HasPath ? m_Destination : m_Next;
    public float remainingDistance => m_HasPath ? Vector3.Distance(m_Next, m_Destination) : 0f;
    public bool SetDestination(Vector3 target)
    {
        if (!m_Live) { Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh."); return false; }
        Sync();
        m_Destination = NavMesh.Project(target);
        m_HasPath = true;
        return true;
    }
    public void ResetPath() { m_HasPath = false; m_Velocity = Vector3.zero; }
    public bool Warp(Vector3 newPosition)
    {
        m_Next = NavMesh.Project(newPosition);
        Place();
        ResetPath();
        return true;
    }
    void Place() { transform.position = m_Next + Vector3.up * baseOffset; m_LastSet = transform.position; }
    /// <summary>A transform moved by someone else moves the agent with it.</summary>
    void Sync() { if (updatePosition && transform.position != m_LastSet) m_Next = NavMesh.Project(transform.position); }
    internal override void OnLive(bool on)
    {
        if (!on) return;
        m_Next = NavMesh.Project(transform.position);
        if (updatePosition) Place();
    }
    void IEngineTick.EngineTick(bool beforeUpdate)
    {
        if (!beforeUpdate) return;
        Sync();
        m_Velocity = Vector3.zero;
        if (m_HasPath && !m_Stopped)
        {
            var to = m_Destination - m_Next;
            var dist = to.magnitude;
            var step = speed * Time.deltaTime;
            if (dist <= step || dist < 1E-4f) { m_Next = m_Destination; m_HasPath = false; }
            else if (dist > stoppingDistance) { m_Next += to / dist * step; m_Velocity = to / dist * speed; }
        }
        if (updatePosition) Place();
        var flat = new Vector3(m_Velocity.x, 0f, m_Velocity.z);
        if (updateRotation && flat.sqrMagnitude > 1E-6f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * Time.deltaTime);
    }
}
