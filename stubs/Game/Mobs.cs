// Stand-in for the game's own classes (mobs, bees, mushroom zombies, the Scoutmaster): plain data and behaviour the plug-in's code runs on; not the real game.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public partial class Mob : MonoBehaviourPun
{
    public enum MobState { Idle, Chase }

    public bool sleeping, hasBrain = true, forceNoMovement;
    public MobState mobState;
    public float aggroDistance = 15f, sleepDistance = 60f, moveSpeed = 3f, attackDistance = 1.5f, attackCooldown = 2f, attackDamage = 0.1f;
    public float _timeSpawned, _timeLastAttacked, _timeLastCheckedForTarget;
    public Character targetChar, forcedCharacterTarget;
    public Vector3 targetPos;

    bool HasAuthority => !Game.Networked(photonView) || photonView.IsMine;

    private void Start() => _timeSpawned = Time.time;

    private void Update()
    {
        UpdateSleeping();
        if (sleeping || !hasBrain || !HasAuthority) return;
        if (Time.time - _timeLastCheckedForTarget > 0.5f)
        {
            _timeLastCheckedForTarget = Time.time;
            Targeting();
        }
        if (targetChar == null || mobState != MobState.Chase) return;
        if (!forceNoMovement) transform.position = Game.StepTowards(transform.position, new Vector3(targetPos.x, transform.position.y, targetPos.z), moveSpeed * Time.deltaTime);
        if (Vector3.Distance(transform.position, targetChar.Center) < attackDistance && Time.time - _timeLastAttacked > attackCooldown)
        {
            _timeLastAttacked = Time.time;
            if (targetChar.IsLocal && targetChar.refs.afflictions != null) targetChar.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, attackDamage);
        }
    }

    // The forced target wins; otherwise the nearest character within aggro range.
    public void Targeting()
    {
        targetChar = forcedCharacterTarget != null ? forcedCharacterTarget : Character.GetNearest(transform.position, aggroDistance);
        mobState = targetChar != null ? MobState.Chase : MobState.Idle;
        if (targetChar != null) targetPos = targetChar.Center;
    }

    // A mob sleeps while nobody is within sleepDistance.
    public void TestSleepMode() => sleeping = Character.GetNearest(transform.position, sleepDistance) == null;

    public void UpdateSleeping()
    {
        TestSleepMode();
        if (!sleeping) return;
        targetChar = null;
        mobState = MobState.Idle;
    }

    public void SetForcedTarget(Character target) => forcedCharacterTarget = target;

    [PunRPC]
    public void RPC_SyncMobState(int state) => mobState = (MobState)state;

    [PunRPC]
    public void RPC_SyncTargetCharacter(int viewID) => targetChar = Character.FromViewID(viewID);
}

public partial class Scorpion : Mob { }

public partial class Beetle : Mob
{
    public static Dictionary<Player, float> playersIgnoredUntil = new Dictionary<Player, float>();
}

public partial class FrogTongue : MonoBehaviour { }

public partial class MobManager : MonoBehaviour
{
    public static MobManager instance;

    private void Awake() => instance = this;
}

public partial class BeeSwarm : MonoBehaviour
{
    public Vector3 lastSawBeehivePosition;
    public float angryUntil, moveSpeed = 4f, chaseRange = 30f, stingRange = 1.5f, stingPerSecond = 0.1f;

    public bool Angry => Time.time < angryUntil;

    public void GetAngry(float duration) => angryUntil = Time.time + duration;

    // Angry bees chase and sting the nearest character; calm ones go back to their hive.
    private void Update()
    {
        Character c = Angry ? Character.GetNearest(transform.position, chaseRange) : null;
        Vector3 goal = c != null ? c.Center : lastSawBeehivePosition;
        transform.position = Game.StepTowards(transform.position, goal, moveSpeed * Time.deltaTime);
        if (c != null && c.IsLocal && c.refs.afflictions != null && Vector3.Distance(transform.position, c.Center) < stingRange)
            c.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Poison, stingPerSecond * Time.deltaTime);
    }
}

public partial class MushroomZombie : MonoBehaviour
{
    public enum State { Sleeping, WakingUp, Chasing }

    public PhotonView view;
    public State state;
    public Character currentTarget;
    public float initialWakeUpTime = 2f, wakeUpDuration = 3f, timeSpentWakingUp, lifetime = 120f, chaseUntil;
    public float wakeDistance = 8f, chaseRange = 30f, moveSpeed = 3f, biteDistance = 1.2f, sporesPerSecond = 0.1f;

    private void Awake() => view = GetComponent<PhotonView>();

    public void WakeUpFromSleep()
    {
        if (state != State.Sleeping) return;
        state = State.WakingUp;
        timeSpentWakingUp = 0f;
    }

    public void DoWakingUp()
    {
        timeSpentWakingUp += Time.deltaTime;
        if (timeSpentWakingUp >= initialWakeUpTime + wakeUpDuration) state = State.Chasing;
    }

    public void SetCurrentTarget(Character target, float forcedChaseTime)
    {
        currentTarget = target;
        chaseUntil = Time.time + forcedChaseTime;
    }

    private void Update()
    {
        lifetime -= Time.deltaTime;
        if (lifetime <= 0f)
        {
            Game.Expire(view, gameObject);
            return;
        }
        if (state == State.Sleeping && Character.GetNearest(transform.position, wakeDistance) != null) WakeUpFromSleep();
        if (state == State.WakingUp) DoWakingUp();
        if (state != State.Chasing) return;
        if (currentTarget == null || Time.time > chaseUntil) currentTarget = Character.GetNearest(transform.position, chaseRange);
        if (currentTarget == null) return;
        Vector3 goal = currentTarget.transform.position;
        transform.position = Game.StepTowards(transform.position, goal, moveSpeed * Time.deltaTime);
        if (currentTarget.IsLocal && currentTarget.refs.afflictions != null && Vector3.Distance(transform.position, goal) < biteDistance)
            currentTarget.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Spores, sporesPerSecond * Time.deltaTime);
    }
}

public partial class MushroomZombieSpawner : MonoBehaviour
{
    public MushroomZombie mushroomZombiePrefab;
}

public partial class Scoutmaster : MonoBehaviour
{
    public static List<Scoutmaster> AllScoutmasters = new List<Scoutmaster>();

    public PhotonView view;
    public Character character, currentTarget;
    public float chaseUntil, moveSpeed = 4f;

    private void Awake()
    {
        view = GetComponent<PhotonView>();
        character = GetComponent<Character>();
        if (character != null) character.isBot = true;
        AllScoutmasters.Add(this);
    }

    private void OnDestroy() => AllScoutmasters.Remove(this);

    public void SetCurrentTarget(Character target, float forceForTime)
    {
        currentTarget = target;
        chaseUntil = Time.time + forceForTime;
    }

    // Hunts the current target until the chase time runs out.
    private void Update()
    {
        if (currentTarget == null) return;
        if (Time.time > chaseUntil) { currentTarget = null; return; }
        transform.position = Game.StepTowards(transform.position, currentTarget.transform.position, moveSpeed * Time.deltaTime);
    }
}
