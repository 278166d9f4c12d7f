// Stand-in for the game's own classes (tornadoes, ghost balls, jellyfish, ravens, anti-grav spheres): plain data and behaviour the plug-in's code runs on; not the real game.
using System.Collections;
using Photon.Pun;
using Peak.Island;
using UnityEngine;
using Zorro.Core;
using Random = UnityEngine.Random;

public partial class Tornado : MonoBehaviour
{
    public PhotonView view;
    public Transform targetParent, target;
    public float lifeTime, speed = 5f, range = 6f, pull = 20f;

    private void Awake()
    {
        view = GetComponent<PhotonView>();
        lifeTime = Random.Range(5f, 10f);
    }

    private void Start() => PickTarget();

    // Heads for one of the spawner's tornado points.
    public void PickTarget() => target = targetParent.GetChild(Random.Range(0, targetParent.childCount));

    [PunRPC]
    public void RPCA_InitTornado(int spawnerViewID)
    {
        PhotonView spawner = PhotonView.Find(spawnerViewID);
        targetParent = spawner != null ? spawner.transform.Find("TornadoPoints") : null;
    }

    // Wanders between its points, sweeping up characters in range, until its life runs out.
    private void Update()
    {
        lifeTime -= Time.deltaTime;
        if (lifeTime <= 0f)
        {
            Game.Expire(view, gameObject);
            return;
        }
        if (target != null)
        {
            Vector3 goal = new Vector3(target.position.x, transform.position.y, target.position.z);
            transform.position = Game.StepTowards(transform.position, goal, speed * Time.deltaTime);
            if (transform.position == goal) PickTarget();
        }
        foreach (Character c in Character.AllCharacters)
            if (c != null && c.IsLocal && Vector3.Distance(c.Center, transform.position) < range)
                c.AddForceToBodyPart(null, ((transform.position - c.Center).normalized + Vector3.up) * pull, Vector3.zero);
    }
}

public partial class TornadoSpawner : MonoBehaviour
{
    public PhotonView view;

    private void Awake() => view = GetComponent<PhotonView>();
}

public partial class GhostBall : MonoBehaviour
{
    public Transform lookOrigin, body;
    public Vector3 lookTarget;
    public Character target;
    public bool exploding, readyToExplode;
    public float lifetime = 30f, tickUntilDespawn, timeFinishedSpawning, spawnHeight, chaseHeight, maxHeight = 100f;
    public float rollForce = 5f, explodingRollForce = 8f, startExplosionRadius = 2f, timeBeforeExplosion = 1f, chaseRange = 50f, damage = 0.3f;
    float readySince;

    // Rolls after the nearest character and explodes a while after it is ready to.
    private void Update()
    {
        tickUntilDespawn += Time.deltaTime;
        if (tickUntilDespawn >= lifetime && !exploding) { Destroy(gameObject); return; }
        if (target == null) target = Character.GetNearest(transform.position, chaseRange);
        if (target != null)
        {
            Vector3 goal = target.Center;
            goal.y = Mathf.Min(Mathf.Max(goal.y, chaseHeight), maxHeight);
            transform.position = Game.StepTowards(transform.position, goal, (exploding ? explodingRollForce : rollForce) * Time.deltaTime);
        }
        if (!readyToExplode || exploding) { readySince = 0f; return; }
        readySince += Time.deltaTime;
        if (readySince < timeBeforeExplosion) return;
        exploding = true;
        Explode();
    }

    public void Explode()
    {
        foreach (AOE aoe in GetComponentsInChildren<AOE>(true)) aoe.Explode();
        foreach (Character c in Character.AllCharacters)
            if (c != null && c.IsLocal && c.refs.afflictions != null && Vector3.Distance(c.Center, transform.position) < startExplosionRadius)
                c.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, damage);
        Destroy(gameObject, 0.5f);
    }
}

public partial class GhostBallSpawner : Singleton<GhostBallSpawner>
{
    public GhostBall ghostBallPrefab;
    public bool forceGhost;

    private void Awake() => Instance = this;

    public void ForceSpawnGhost() => forceGhost = true;

    public void SpawnBall()
    {
        if (ghostBallPrefab == null) return;
        GameObject ball = Instantiate(ghostBallPrefab.gameObject, transform.position, Quaternion.identity);
        ball.SetActive(true);
        forceGhost = false;
    }
}

public partial class AntiSphere : MonoBehaviour
{
    public float radius = 3f, lift = 15f;

    // Characters inside float up.
    private void FixedUpdate()
    {
        foreach (Character c in Character.AllCharacters)
            if (c != null && Vector3.Distance(c.Center, transform.position) < radius) c.AddForceToBodyPart(null, Vector3.up * lift, Vector3.zero);
    }
}

public partial class Action_RaycastSpawnSomething : MonoBehaviour
{
    public GameObject prefabToSpawn;
}

public partial class SlipperyJellyfish : MonoBehaviour
{
    public TriggerRelay relay;
    public float slipForce = 10f, poison = 0.15f;

    private void OnTriggerEnter(Collider other)
    {
        if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out Character c) || c.view == null) return;
        if (relay != null && Game.Networked(relay.view)) relay.view.RPC(nameof(TriggerRelay.RPCA_TriggerWithTarget), RpcTarget.All, transform.GetSiblingIndex(), c.view.ViewID);
        else Trigger(c.view.ViewID);
    }

    // The character slips and is stung.
    public void Trigger(int targetID)
    {
        Character c = Character.FromViewID(targetID);
        if (c == null) return;
        c.AddForceToBodyPart(null, Vector3.up * slipForce, Vector3.zero);
        if (c.IsLocal && c.refs.afflictions != null) c.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Poison, poison);
    }
}

public partial class TriggerRelay : MonoBehaviour
{
    public PhotonView view;

    private void Awake() => view = GetComponent<PhotonView>();

    // Passes a trigger on to the child at that index.
    [PunRPC]
    public void RPCA_TriggerWithTarget(int childIndex, int targetID)
    {
        if (childIndex < 0 || childIndex >= transform.childCount) return;
        SlipperyJellyfish jelly = transform.GetChild(childIndex).GetComponent<SlipperyJellyfish>();
        if (jelly != null) jelly.Trigger(targetID);
    }
}

public partial class RavenPerch : MonoBehaviour
{
    public VoiceThief voiceThiefPrefab;
}

namespace Peak.Island
{
    public partial class VoiceThief : MonoBehaviour
    {
        public PhotonView _networkView;
        public Animator anim;
        public bool _isLeaving;
        public float stealRange = 3f, flyAwayTime = 2.5f, flySpeed = 6f;
        bool stealing;

        public bool CurrentlyStealing => stealing;

        private void Awake() => _networkView = GetComponent<PhotonView>();

        public void SetActivelyStealing(bool active) => stealing = active;

        public void FlyAway() => Game.Rpc(_networkView, this, nameof(RPCA_FlyAway));

        [PunRPC]
        public void RPCA_FlyAway()
        {
            if (_isLeaving) return;
            _isLeaving = true;
            SetActivelyStealing(false);
            if (anim != null) anim.Play("FlyAway", 0, 0f);
            StartCoroutine(Leave());
        }

        IEnumerator Leave()
        {
            yield return new WaitForSeconds(flyAwayTime);
            if (!Game.Networked(_networkView)) Destroy(gameObject);
            else if (PhotonNetwork.IsMasterClient) PhotonNetwork.Destroy(gameObject);
        }

        // Perched, it steals the voice of whoever comes close; leaving, it flies up and away.
        private void Update()
        {
            if (_isLeaving) transform.position += (transform.forward + Vector3.up) * flySpeed * Time.deltaTime;
            else SetActivelyStealing(Character.GetNearest(transform.position, stealRange) != null);
        }
    }
}
