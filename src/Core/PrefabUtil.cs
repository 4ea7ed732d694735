using System.Reflection;
using UnityEngine;
using UnityEngine.Events;

namespace BuckshotRoulette.Core;

internal static class PrefabUtil
{
    /// <summary>
    /// Turns off every persistent UnityEvent listener whose target is no longer assigned, on all components under
    /// <paramref name="root"/>: such a listener makes the invoker throw NullReferenceException on every activation.
    /// Returns how many listeners were turned off.
    /// </summary>
    public static int DisableDeadEvents(GameObject root)
    {
        int disabled = 0;
        // Includes inactive children. A null entry is a missing script and is skipped.
        foreach (Component component in root.GetComponentsInChildren<Component>(true))
        {
            if (component == null)
            {
                continue;
            }

            // GetFields on the concrete type misses private fields declared on base classes.
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (typeof(UnityEventBase).IsAssignableFrom(field.FieldType)
                    && field.GetValue(component) is UnityEventBase unityEvent)
                {
                    for (int i = 0; i < unityEvent.GetPersistentEventCount(); i++)
                    {
                        // Unity's == also treats a destroyed target as null.
                        if (unityEvent.GetPersistentTarget(i) == null)
                        {
                            // Switching the listener off, rather than removing it, leaves its
                            // serialized entry in place.
                            unityEvent.SetPersistentListenerState(i, UnityEventCallState.Off);
                            disabled++;
                        }
                    }
                }
            }
        }

        return disabled;
    }

    public static void ResetLocal(Transform t)
    {
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
    }

    /// <summary>
    /// Makes a prefab a durable tool: its NotValuableObject gets no health, no health destruction and no durability preset,
    /// and its impact detector never destroys it.
    /// </summary>
    public static void MakeDurableTool(GameObject prefab)
    {
        // This edits the prefab itself, so every instance spawned afterwards inherits the change.
        // A missing component is skipped.
        NotValuableObject notValuable = prefab.GetComponent<NotValuableObject>();
        if (notValuable != null)
        {
            notValuable.hasHealth = false;
            notValuable.healthDestroy = false;
            notValuable.durabilityPreset = null;
        }

        PhysGrabObjectImpactDetector impact = prefab.GetComponent<PhysGrabObjectImpactDetector>();
        if (impact != null)
        {
            impact.destroyDisable = true;
        }
    }
}
