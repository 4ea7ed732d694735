// Stand-in for REPOLib's REPOLib.Objects.Sdk content assets.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Objects.Sdk;

public class EnemyContent : ScriptableObject
{
    [SerializeField]
    private EnemySetup _setup;
    [SerializeField]
    private List<GameObject> _spawnObjects = new List<GameObject>();

    public EnemySetup Setup => _setup;
    public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
}
