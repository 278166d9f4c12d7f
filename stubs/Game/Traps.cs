// Stand-in for the game's own classes (spiders, flytraps, spike traps, condors, tumbleweeds): plain data and behaviour the plug-in's code runs on; not the real game.
using System;
using System.Collections;
using Photon.Pun;
using UnityEngine;

public partial class Spider : MonoBehaviour
{
    public enum SpiderState { Hunting, Approach, Attacking, Rising }

    public PhotonView photonView;
    public SpiderState spiderState;
    public Transform startPoint, dragToPoint;
    public Animator anim;
    public Character targetPlayer;
    public Rigidbody targetRig;
    public Vector3 targetPos;
    public AnimationCurve distancePullStrengthCurve;
    public float _stunnedTime, sinceGrab, pullWaitTime = 1f, spiderMoveSpeed = 0.5f, spiderWaitTime = 0.5f;
    public float extraDrag = 5f, dragForce = 50f, keepUprightForce = 20f, currentDistance, grabDistance = 3f, riseSpeed = 3f, biteDamage = 0.05f;
    public float regrabDelay = 5f, lastLetGo = float.NegativeInfinity;
    float dropSpeed = 5f;

    bool HasAuthority => !Game.Networked(photonView) || photonView.IsMine;

    // The spider hangs from its start point (where it starts unless one is given).
    Vector3 Home => startPoint != null ? startPoint.position : home;
    Vector3 home;

    private void Start()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
        home = transform.position;
    }

    private void FixedUpdate()
    {
        if (_stunnedTime > 0f) { _stunnedTime -= Time.fixedDeltaTime; return; }
        float dt = Time.fixedDeltaTime;
        switch (spiderState)
        {
            case SpiderState.Hunting:
                bool ready = HasAuthority && Time.time - lastLetGo > regrabDelay;
                Character near = ready ? Character.GetNearest(transform.position, grabDistance) : null;
                if (near != null && near.view != null) GrabCharacter(near.view);
                break;
            case SpiderState.Approach:
                transform.position = Game.StepTowards(transform.position, targetPos, dropSpeed * dt);
                if (transform.position == targetPos) spiderState = SpiderState.Hunting;
                break;
            case SpiderState.Attacking:
                Attack(dt);
                break;
            case SpiderState.Rising:
                transform.position = Game.StepTowards(transform.position, Home, riseSpeed * dt);
                if (transform.position == Home) spiderState = SpiderState.Hunting;
                break;
        }
    }

    // Holds the victim and reels it up to dragToPoint until the web breaks.
    void Attack(float dt)
    {
        sinceGrab += dt;
        if (anim != null) anim.SetBool("Weaving", sinceGrab < pullWaitTime);
        Character t = targetPlayer;
        if (t == null || t.data.dead || t.data.isCarried) { if (HasAuthority) Game.Rpc(photonView, this, nameof(RPCA_LetGo)); return; }
        if (targetRig != null) targetPos = targetRig.position;
        UpdateAttack(t.IsLocal);
        if (t.IsLocal && dragToPoint != null && targetRig != null)
        {
            Vector3 dir = (dragToPoint.position - (t.Head + Vector3.up)).normalized;
            float force = sinceGrab > pullWaitTime ? dragForce : keepUprightForce;
            t.refs.movement.ApplyExtraDrag(extraDrag, true);
            t.AddForceToBodyPart(targetRig, dir * (force * 0.2f), dir * force);
            if (t.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Web) < 0.025f) { Game.Rpc(photonView, this, nameof(RPCA_LetGo)); return; }
        }
        transform.position = Game.StepTowards(transform.position, Home, riseSpeed * 0.25f * dt);
        currentDistance = Vector3.Distance(Home, targetPos);
    }

    public void GrabCharacter(PhotonView characterView)
    {
        if (characterView == null || spiderState == SpiderState.Attacking) return;
        if (HasAuthority) Game.Rpc(photonView, this, nameof(RPCA_GrabCharacter), characterView);
    }

    [PunRPC]
    public void RPCA_GrabCharacter(PhotonView characterView)
    {
        Character c = Character.FromView(characterView);
        if (c == null) return;
        targetPlayer = c;
        Bodypart hip = c.GetBodypart(BodypartType.Hip);
        targetRig = hip != null ? hip.Rig : null;
        targetPos = c.Center;
        spiderState = SpiderState.Attacking;
        sinceGrab = 0f;
        if (c.IsLocal && c.refs.afflictions != null) c.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Web, 1f);
    }

    // Drops down its thread towards the character; the drop takes spiderMoveSpeed * sqrt(distance) seconds.
    [PunRPC]
    public void RPCA_DropSpider(PhotonView characterView, float distance)
    {
        Character c = Character.FromView(characterView);
        targetPlayer = c;
        targetPos = c != null ? c.Head + Vector3.up : transform.position + Vector3.down * distance;
        currentDistance = distance;
        dropSpeed = distance / Mathf.Max(0.05f, spiderMoveSpeed * Mathf.Sqrt(Mathf.Max(0.25f, distance)));
        spiderState = SpiderState.Approach;
    }

    public void UpdateAttack(bool isLocal)
    {
        if (isLocal && targetPlayer != null && targetPlayer.refs.afflictions != null)
            targetPlayer.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, biteDamage * Time.fixedDeltaTime);
    }

    [PunRPC]
    public void RPCA_LetGo()
    {
        targetPlayer = null;
        targetRig = null;
        sinceGrab = 0f;
        lastLetGo = Time.time;
        spiderState = SpiderState.Rising;
        if (anim != null) anim.SetBool("Weaving", false);
    }
}

public partial class VenusFlyTrap : MonoBehaviour
{
    public PhotonView view;
    public bool onCooldown, _isMunching;
    public float _cooldown, cooldownTime = 3f, extraDrag = 5f, dragForce = 40f, biteDamage = 0.1f, munchDamage = 0.05f;
    public Character _targetPlayer;
    public Rigidbody _targetRig;
    public Transform trapRoot, dragToPoint;
    public AnimationCurve forceCurve;

    private void Awake() => view = GetComponent<PhotonView>();

    private void Start() { if (trapRoot == null) trapRoot = transform; }

    private void OnTriggerEnter(Collider other)
    {
        if (CharacterRagdoll.TryGetCharacterFromCollider(other, out Character c)) OnCollide(c);
    }

    public void OnCollide(Character character)
    {
        if (character == null || character.view == null || onCooldown || _isMunching || character.warping) return;
        if (!Game.Networked(view) || view.IsMine) Game.Rpc(view, this, nameof(RPC_BitePlayer), character.view);
    }

    [PunRPC]
    public void RPC_BitePlayer(PhotonView characterView)
    {
        Character c = Character.FromView(characterView);
        if (c == null) return;
        _targetPlayer = c;
        _isMunching = true;
        Bodypart hip = c.GetBodypart(BodypartType.Hip);
        _targetRig = hip != null ? hip.Rig : null;
        if (!c.IsLocal || c.refs.afflictions == null) return;
        c.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, biteDamage);
        c.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Web, 1f);
    }

    private void FixedUpdate()
    {
        if (onCooldown && (_cooldown -= Time.fixedDeltaTime) <= 0f) onCooldown = false;
        CheckForLetGo();
        Character t = _targetPlayer;
        if (t == null) return;
        if (trapRoot != null)
            trapRoot.rotation = Quaternion.Slerp(trapRoot.rotation, Quaternion.LookRotation(t.Center - trapRoot.position, -transform.forward), Time.fixedDeltaTime * 5f);
        if (dragToPoint != null && _targetRig != null)
        {
            Vector3 to = dragToPoint.position - t.Center;
            float curve = forceCurve != null ? forceCurve.Evaluate(new Vector3(to.x, 0f, to.z).sqrMagnitude) : 1f;
            t.refs.movement.ApplyExtraDrag(extraDrag, true);
            t.AddForceToBodyPart(_targetRig, to.normalized * (dragForce * 0.2f) * curve, to.normalized * dragForce * curve);
        }
        if (!t.IsLocal) return;
        UpdateAttack();
        if (t.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Web) < 0.025f) LetGo();
    }

    public void UpdateAttack()
    {
        if (_targetPlayer != null && _targetPlayer.IsLocal && _targetPlayer.refs.afflictions != null)
            _targetPlayer.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, munchDamage * Time.fixedDeltaTime);
    }

    public void CheckForLetGo()
    {
        if (_isMunching && (_targetPlayer == null || _targetPlayer.data.dead)) LetGo();
    }

    public void LetGo()
    {
        if (!Game.Networked(view) || view.IsMine) Game.Rpc(view, this, nameof(RPC_LetGo));
    }

    [PunRPC]
    public void RPC_LetGo()
    {
        _targetPlayer = null;
        _targetRig = null;
        _isMunching = false;
        onCooldown = true;
        _cooldown = cooldownTime;
    }
}

namespace Peak
{
    public partial class SpikeTrap : MonoBehaviour
    {
        public PhotonView view;
        public bool _isAttacking;
        public float range = 1.5f, damage = 0.2f, attackTime = 1.5f;

        private void Awake() => view = GetComponent<PhotonView>();

        private void OnTriggerEnter(Collider other)
        {
            if (_isAttacking || !CharacterRagdoll.TryGetCharacterFromCollider(other, out Character _)) return;
            if (view == null || view.IsMine || !Game.Networked(view)) Game.Rpc(view, this, nameof(SpikeTrapRPC));
        }

        // The spikes shoot up once, hurt whoever stands on them, and reset after attackTime.
        [PunRPC]
        public void SpikeTrapRPC()
        {
            if (_isAttacking) return;
            _isAttacking = true;
            foreach (Character c in Character.AllCharacters)
                if (c != null && c.IsLocal && c.refs.afflictions != null && Vector3.Distance(c.transform.position, transform.position) < range)
                    c.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, damage);
            StartCoroutine(Reset());
        }

        IEnumerator Reset()
        {
            yield return new WaitForSeconds(attackTime);
            _isAttacking = false;
        }
    }
}

public partial class Condor : MonoBehaviour
{
    public enum CondorState { DoingLoop, Hunting, SwoopingDown, BringingToNest, ReturningToLoop }
    public enum CondorActionType { Swoop, Carry, LetGo, GiveUp }

    public PhotonView view;
    public Rigidbody rb;
    public Animator anim;
    public CondorState _state;
    public GameObject nest, carryTrigger;
    public Character _targetChar;
    public Vector3 _initPos, _lastPos, _swoopTarget, _initialSwoopPos;
    public float radius = 10f, loopSpeed = 0.3f, scanRange = 30f, huntHeight = 8f, swoopTime = 3f, carryTime = 8f;
    public float nestDropHeight = 5f, nestDropDistance = 3f, moveToNestSpeed = 5f, returnToLoopDistance = 2f;
    public float _swoopStartTime, _carryStartTime, _timeCarrying, _returnToLoopSpeed, _lastScan;

    public float time => Time.time;
    public float _currentSwoopTime => time - _swoopStartTime;

    private void Awake()
    {
        view = GetComponent<PhotonView>();
        _initPos = _lastPos = transform.position;
    }

    private void Start() { if (rb == null) rb = GetComponent<Rigidbody>(); }

    // Circles its loop, hunts what Scan finds, swoops, carries the catch to the nest and returns.
    private void FixedUpdate()
    {
        if (Game.Networked(view) && !view.IsMine) return;
        _lastPos = transform.position;
        Vector3 pos = transform.position;
        float dt = Time.fixedDeltaTime;
        switch (_state)
        {
            case CondorState.DoingLoop:
                pos = GetPosition(time);
                Rotate(pos, 5f);
                if (time - _lastScan > 1f) { _lastScan = time; Scan(); }
                break;
            case CondorState.Hunting:
                if (_targetChar == null) { GiveUp(); break; }
                pos = RotateAndMoveTo(_targetChar.Head + Vector3.up * huntHeight, 1f, 1f);
                if (HelperFunctions.FlatDistance(pos, _targetChar.Head) < 3f) Swoop(_targetChar);
                break;
            case CondorState.SwoopingDown:
                if (_targetChar == null) { GiveUp(); break; }
                float p = _currentSwoopTime / Mathf.Max(0.05f, swoopTime);
                Vector3 goal = p < 0.5f ? _targetChar.Head : _initPos + Vector3.up * huntHeight;
                pos = RotateAndMoveTo(goal, 1f, 2f);
                if (p >= 1f) GiveUp();
                break;
            case CondorState.BringingToNest:
                if (_targetChar == null || nest == null) { LetGo(); break; }
                _timeCarrying += dt;
                bool high = pos.y >= nest.transform.position.y;
                pos = high ? RotateAndMoveTo(nest.transform.position + Vector3.up * nestDropHeight, 1f, 1f + _timeCarrying * 0.2f) : pos + Vector3.up * (dt * moveToNestSpeed);
                if ((high && HelperFunctions.FlatDistance(pos, nest.transform.position) < nestDropDistance) || time - _carryStartTime > carryTime) LetGo();
                else PullCharacter();
                break;
            case CondorState.ReturningToLoop:
                _returnToLoopSpeed += dt * 0.25f;
                pos = RotateAndMoveTo(GetPosition(time), 1f, 1f + _returnToLoopSpeed);
                if (HelperFunctions.FlatDistance(pos, GetPosition(time)) < returnToLoopDistance) _state = CondorState.DoingLoop;
                break;
        }
        if (rb != null) rb.MovePosition(pos);
        else transform.position = pos;
    }

    public void Scan()
    {
        if (_state != CondorState.DoingLoop) return;
        Character c = Character.GetNearest(transform.position, scanRange);
        if (c == null) return;
        _targetChar = c;
        _state = CondorState.Hunting;
    }

    private void OnTriggerEnter(Collider other)
    {
        if ((_state != CondorState.Hunting && _state != CondorState.SwoopingDown) || !CharacterRagdoll.TryGetCharacterFromCollider(other, out Character c)) return;
        if (!Game.Networked(view)) Carry(c);
        else if (view.IsMine && c.view != null) view.RPC(nameof(RPCA_CondorAction), RpcTarget.All, c.view, CondorActionType.Carry);
    }

    [PunRPC]
    public void RPCA_CondorAction(PhotonView characterView, CondorActionType action)
    {
        Character c = Character.FromView(characterView);
        if (action == CondorActionType.Swoop && c != null) Swoop(c);
        else if (action == CondorActionType.Carry && c != null) Carry(c);
        else if (action == CondorActionType.LetGo) LetGo();
        else if (action == CondorActionType.GiveUp) GiveUp();
    }

    public void Swoop(Character target)
    {
        _targetChar = target;
        _state = CondorState.SwoopingDown;
        _swoopStartTime = time;
        _initialSwoopPos = transform.position;
        _swoopTarget = target.Head;
        if (carryTrigger != null) carryTrigger.SetActive(true);
        if (anim != null) anim.SetBool("Flap", true);
    }

    public void Carry(Character target)
    {
        _targetChar = target;
        _state = CondorState.BringingToNest;
        _carryStartTime = time;
        _timeCarrying = 0f;
        if (target.data != null) target.data.isCarried = true;
        if (carryTrigger != null) carryTrigger.SetActive(false);
    }

    public void PullCharacter()
    {
        if (_targetChar != null) _targetChar.transform.position = transform.position + Vector3.down * 2f;
    }

    public void LetGo()
    {
        if (_targetChar != null && _targetChar.data != null) _targetChar.data.isCarried = false;
        GiveUp();
    }

    public void GiveUp()
    {
        _targetChar = null;
        _state = CondorState.ReturningToLoop;
        _returnToLoopSpeed = 0f;
        if (carryTrigger != null) carryTrigger.SetActive(false);
    }

    public Vector3 GetPosition(float t) => _initPos + new Vector3(MathF.Cos(t * loopSpeed) * radius, 0f, MathF.Sin(t * loopSpeed) * radius);

    public void Rotate(Vector3 towards, float speed)
    {
        Vector3 d = towards - transform.position;
        if (d.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d), Time.fixedDeltaTime * speed);
    }

    public Vector3 RotateAndMoveTo(Vector3 target, float rotationSpeed, float moveSpeed)
    {
        Rotate(target, rotationSpeed * 5f);
        return Game.StepTowards(transform.position, target, moveToNestSpeed * moveSpeed * Time.fixedDeltaTime);
    }
}

public partial class TumbleWeed : MonoBehaviour
{
    public PhotonView photonView;
    public Rigidbody rig;
    public bool testFullPower;
    public float powerMultiplier = 0.5f, rollForce = 10f, range = 40f, hitForce = 15f, hitDamage = 0.1f;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        rig = GetComponent<Rigidbody>();
    }

    public Character GetTarget() => Character.GetNearest(transform.position, range);

    // Only the owner of a networked weed rolls it along the ground; others follow the owner.
    private void FixedUpdate()
    {
        if (rig == null || photonView == null || !photonView.IsMine) return;
        Character t = GetTarget();
        Vector3 dir = t != null ? t.Center - transform.position : -Vector3.right;
        dir.y = 0f;
        rig.AddForce(dir.normalized * rollForce, ForceMode.Acceleration);
        Vector3 v = rig.velocity;
        transform.position += new Vector3(v.x, 0f, v.z) * Time.fixedDeltaTime;
    }

    // The stand-in engine reports trigger contact only, so the weed's trigger sphere delivers its collisions.
    private void OnTriggerEnter(Collider other) => OnCollisionEnter(other);

    /// <summary>
    /// In Unity, OnCollisionEnter receives a Collision. This one takes a Collider instead, and only
    /// OnTriggerEnter calls it.
    /// </summary>
    private void OnCollisionEnter(Collider other)
    {
        if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out Character c)) return;
        float power = testFullPower ? 1f : powerMultiplier;
        Vector3 dir = (c.Center - transform.position).normalized;
        c.AddForceToBodyPart(null, (dir + Vector3.up * 0.3f) * hitForce * power, Vector3.zero);
        if (c.IsLocal && c.refs.afflictions != null) c.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, hitDamage * power);
    }
}
