// Stand-in for the game's own code (its Assembly-CSharp, not shipped here): just the objects Soap Box reads
// and patches, with an avatar that walks and a camera that zooms.
using UnityEngine;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T I { get; private set; }

    protected virtual void Awake() => I = (T)this;

    protected virtual void OnDestroy()
    {
        if (I == this) I = null;
    }
}

public enum LockState { Inactive, Menu, Store }

public class TaskManager : MonoSingleton<TaskManager>
{
    /// <summary>A text field of the game has the keyboard.</summary>
    public bool IsWriting;
    public LockState LockState;
}

/// <summary>The avatar: the arrows or WASD walk it, and walking stands it up.</summary>
public class PlayerMovement : MonoSingleton<PlayerMovement>
{
    const float Speed = 3f;

    public Vector2 Position;
    public bool IsSitting;

    public void SitDown() => IsSitting = true;

    void Update()
    {
        Vector2 step = new Vector2(Axis(KeyCode.RightArrow, KeyCode.D) - Axis(KeyCode.LeftArrow, KeyCode.A),
            Axis(KeyCode.UpArrow, KeyCode.W) - Axis(KeyCode.DownArrow, KeyCode.S));
        if (step.sqrMagnitude == 0) return;
        IsSitting = false;
        Position += step * (Speed * Time.deltaTime);
    }

    static float Axis(KeyCode arrow, KeyCode letter) => Input.GetKey(arrow) || Input.GetKey(letter) ? 1 : 0;
}

/// <summary>The camera's distance, which the mouse wheel changes.</summary>
public class CameraZoom : MonoSingleton<CameraZoom>
{
    public float Zoom = 10f;

    void Update() => Zoom = Mathf.Clamp(Zoom - Input.mouseScrollDelta.y, 4f, 20f);
}
