// Stand-in for IRON NEST's controls: buttons (LookAtTarget), the reload lever, dials, sliders,
// the turret and its guns, valves, the player, the pause, the cursor manager and the Esc menu.
// Each does the plain thing its name says, no more.
using System;
using System.Linq;
using IronNest;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Il2Cpp
{
    public class Interactable : MonoBehaviour
    {
        public bool isInteractable = true;
        public bool restrictToAllowedColliders = true;
        public bool passive;
        public bool IsInteractable => isInteractable;
        public bool IsPassive => passive;
    }

    public class ClickEvent : MonoBehaviour
    {
        public UnityEvent m_OnClick = new();
    }

    public class ArtilleryComputer : MonoBehaviour { }

    /// <summary>Drives one animator bool; on a clipboard it is what shows and hides the board.</summary>
    public class AnimatorBoolToggler : MonoBehaviour
    {
        public string parameterName = "Open";
        public bool Value { get; private set; }
        public void SetBool(bool value) => Value = value;
    }

    /// <summary>A button: a press toggles it, and with malfunctions on it may roll one.</summary>
    public class LookAtTarget : MonoBehaviour
    {
        public enum MalfunctionType { None, Stuck, DeadPress, DoublePress }

        public MalfunctionType currentMalfunction;
        public bool isActive;
        public bool useMalfunctions;
        public float malfunctionChance = 0.5f;
        public Animator animator;
        public UnityEvent onLookAt = new(), onLookAway = new(), onClickDown = new(), onClickUp = new(),
            onActivated = new(), onDeactivated = new(), onDeadPress = new(), onDoublePress = new();
        static readonly System.Random dice = new();

        public void HandleClickDownFromManager() => OnClickDown();

        public void OnClickDown()
        {
            currentMalfunction = useMalfunctions ? EvaluateMalfunction() : MalfunctionType.None;
            onClickDown?.Invoke();
            if (currentMalfunction == MalfunctionType.DeadPress || currentMalfunction == MalfunctionType.Stuck) { onDeadPress?.Invoke(); return; }
            if (currentMalfunction == MalfunctionType.DoublePress) { onDoublePress?.Invoke(); Toggle(); }
            Toggle();
        }

        void Toggle()
        {
            isActive = !isActive;
            (isActive ? onActivated : onDeactivated)?.Invoke();
        }

        public MalfunctionType EvaluateMalfunction()
        {
            currentMalfunction = dice.NextDouble() < malfunctionChance ? (MalfunctionType)dice.Next(1, 4) : MalfunctionType.None;
            return currentMalfunction;
        }
    }

    public class ArtilleryReloadController : MonoBehaviour
    {
        public int StateCount = 4;
        public int CurrentStateIndex { get; private set; }
        public void SetState(int index, bool animate, bool playSound) => CurrentStateIndex = Math.Clamp(index, 0, StateCount - 1);
    }

    public class DialInteractable : MonoBehaviour
    {
        public enum DialMode { Clamped, Continuous }
        public DialMode dialMode;
        public float minOutputValue, maxOutputValue = 10f;
        public float AccumulatedValue, currentRotationAngle, lastAngle, MeasuredRotationSpeed, NormalizedRotationSpeed;
        public bool IsDragging { get; private set; }
        public UnityEvent OnValueChanged = new(), OnGrab = new(), OnRelease = new(), OnBeginDialDrag = new(), OnEndDialDrag = new();

        /// <summary>The cursor manager's grab on this dial.</summary>
        public void HandlePrimaryClickDown() => BeginDialDrag();
        public void BeginDialDrag() { IsDragging = true; OnBeginDialDrag?.Invoke(); OnGrab?.Invoke(); }
        public void EndDialDrag() { IsDragging = false; OnEndDialDrag?.Invoke(); OnRelease?.Invoke(); }

        public void SetAccumulatedValueUnlimited(float value, bool notify, bool updateVisual)
        {
            lastAngle = currentRotationAngle;
            AccumulatedValue = value;
            currentRotationAngle = Mathf.Repeat(value, 360f);
            if (notify) OnValueChanged?.Invoke();
        }

        public void SetDialValue(float value) => SetAccumulatedValueUnlimited(Math.Clamp(value, minOutputValue, maxOutputValue), true, true);

        /// <summary>The hand turning the dial while it is held.</summary>
        internal void DragTo(float value)
        {
            if (dialMode == DialMode.Continuous) SetAccumulatedValueUnlimited(value, true, true); else SetDialValue(value);
        }
    }

    public class LinearSliderInteractable : MonoBehaviour
    {
        public float minOutputValue, maxOutputValue = 1f;
        public float Value { get; private set; }
        public bool IsDragging { get; private set; }
        public UnityEvent OnValueChanged = new(), OnGrab = new(), OnRelease = new(), OnBeginSliderDrag = new(), OnEndSliderDrag = new();

        public void HandlePrimaryClickDown() => BeginSliderDrag();
        public void BeginSliderDrag() { IsDragging = true; OnBeginSliderDrag?.Invoke(); OnGrab?.Invoke(); }
        public void EndSliderDrag() { IsDragging = false; OnEndSliderDrag?.Invoke(); OnRelease?.Invoke(); }
        public void SetSliderValue(float value) { Value = Math.Clamp(value, minOutputValue, maxOutputValue); OnValueChanged?.Invoke(); }
    }

    public class GunController : MonoBehaviour
    {
        public float _CurrentElevation_k__BackingField;
        public LinearSliderInteractable elevationLever;
        public float maxElevation = 60f, elevationSpeed = 20f;
        public int ShotsFired;
        public void FireShell() { ShotsFired++; Console.WriteLine($"[game] {name}: shell fired ({ShotsFired})"); }

        /// <summary>The gun follows its elevation lever.</summary>
        void Update()
        {
            if (elevationLever == null) return;
            float target = elevationLever.Value * maxElevation;
            _CurrentElevation_k__BackingField = Mathf.MoveTowards(_CurrentElevation_k__BackingField, target, elevationSpeed * Time.deltaTime);
        }
    }

    /// <summary>Turns towards its desired rotation each frame; its wheel sets that rotation while dragged here.</summary>
    public class TurretController : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<GunController> guns = new();
        public DialInteractable rotationDial;
        public Transform rotatingPart;
        public float _DesiredRotation_k__BackingField, _CurrentAngle_k__BackingField;
        public float rotationVelocity, rotationDialBaseAngle, desiredRotationVelocity, desiredRotationVelocityTarget;
        public bool rotationDialDragActive, isUsingSpeedDial;
        public float maxSpeed = 30f, wheelRatio = 4f;
        public float DesiredRotation => _DesiredRotation_k__BackingField;
        public float CurrentAngle => _CurrentAngle_k__BackingField;

        public float MapDialToTurretRotation(float dial) => rotationDialBaseAngle + dial / wheelRatio;
        public void OnBeginRotationDialDrag() => rotationDialDragActive = true;
        public void OnEndRotationDialDrag() => rotationDialDragActive = false;

        public void MoveTurret(Vector3 worldPos, bool dodgeCounterBattery)
        {
            transform.position = worldPos;
            Console.WriteLine($"[game] turret moved to {worldPos}{(dodgeCounterBattery ? " (dodging counter-battery)" : "")}");
        }

        public void ApplyRotationToTransforms()
        {
            if (rotatingPart != null) rotatingPart.localRotation = Quaternion.Euler(0f, _CurrentAngle_k__BackingField, 0f);
        }

        void Update()
        {
            if (rotationDialDragActive && rotationDial != null && rotationDial.IsDragging)
                _DesiredRotation_k__BackingField = MapDialToTurretRotation(rotationDial.AccumulatedValue);
            float gap = Mathf.DeltaAngle(_CurrentAngle_k__BackingField, _DesiredRotation_k__BackingField);
            if (MathF.Abs(gap) < 0.001f && MathF.Abs(_DesiredRotation_k__BackingField - _CurrentAngle_k__BackingField) < 0.001f) { rotationVelocity = 0; return; }
            float step = Math.Clamp(_DesiredRotation_k__BackingField - _CurrentAngle_k__BackingField, -maxSpeed * Time.deltaTime, maxSpeed * Time.deltaTime);
            rotationVelocity = Time.deltaTime > 0 ? step / Time.deltaTime : 0;
            _CurrentAngle_k__BackingField += step;
            ApplyRotationToTransforms();
        }
    }

    public class ValveController : MonoBehaviour
    {
        float damage;
        public void Damage(float amount) => SetDamage01(damage + amount);
        public void DamageValve(float amount) => Damage(amount);
        public float GetDamage01() => damage;
        public void SetDamage01(float value) => damage = Math.Clamp(value, 0f, 1f);
    }

    public class FirstPersonController : MonoBehaviour
    {
        public Transform cameraRoot;
        public bool isCrouched;
        public bool Frozen { get; private set; }
        public float standHeight = 1.65f, crouchHeight = 1.15f;
        public void SetFrozen(bool frozen) => Frozen = frozen;

        public void Crouch(bool crouch)
        {
            isCrouched = crouch;
            if (cameraRoot != null) cameraRoot.localPosition = new Vector3(0f, crouch ? crouchHeight : standHeight, 0f);
        }
    }

    /// <summary>Counts pause requests; time stops while any is held, or while the window lacks focus.</summary>
    public class PauseManager : MonoBehaviour
    {
        public static PauseManager Instance { get; private set; }
        public int Requests, GlobalRequests;
        public bool Toggled, FocusLost;
        void Awake() => Instance = this;
        public void RequestPause() { Requests++; Apply(); }
        public void ReleasePause() { Requests--; Apply(); }
        public void RequestGlobalPause() { GlobalRequests++; Apply(); }
        public void ReleaseGlobalPause() { GlobalRequests--; Apply(); }
        public void TogglePause() { Toggled = !Toggled; Apply(); }
        public void OnApplicationFocus(bool hasFocus) { FocusLost = !hasFocus; Apply(); }
        void Apply() => Time.timeScale = Requests > 0 || GlobalRequests > 0 || Toggled || FocusLost ? 0f : 1f;
    }

    /// <summary>Pauses the game while enabled.</summary>
    public class TimePause : MonoBehaviour
    {
        public void OnEnable() => PauseManager.Instance?.RequestPause();
        public void OnDisable() => PauseManager.Instance?.ReleasePause();
    }

    /// <summary>Hover detection and grabbing of world controls; the console's click and drag aim it.</summary>
    public class DynamicCursorManager : MonoBehaviour
    {
        public enum PresentationMode { Gameplay, FreeMouse, Menu, Presentation }
        public PresentationMode _currentMode;
        public bool UiBlocking;
        internal Component aimedAt, hovered;
        internal bool clickPending;

        public void RestoreMouseForMenu() { _currentMode = PresentationMode.Menu; UnityEngine.Cursor.lockState = CursorLockMode.None; UnityEngine.Cursor.visible = true; }
        public void SwitchToFreeMouse() { _currentMode = PresentationMode.FreeMouse; UnityEngine.Cursor.lockState = CursorLockMode.None; UnityEngine.Cursor.visible = true; }
        public void SetUIBlocking(bool blocking, bool allowUi) => UiBlocking = blocking;

        public void SwitchToPresentationMode(PresentationMode mode)
        {
            _currentMode = mode;
            bool free = mode != PresentationMode.Gameplay;
            UnityEngine.Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
            UnityEngine.Cursor.visible = free;
        }

        public void PerformHoverDetection() => hovered = aimedAt;

        void HandleGrabInput()
        {
            if (!clickPending || hovered == null) return;
            if (hovered.GetComponent<LookAtTarget>() is { } b) b.HandleClickDownFromManager();
            else if (hovered.GetComponent<DialInteractable>() is { } d) d.HandlePrimaryClickDown();
            else if (hovered.GetComponent<LinearSliderInteractable>() is { } s) s.HandlePrimaryClickDown();
        }

        void Update()
        {
            hovered = null;
            PerformHoverDetection();
            HandleGrabInput();
            clickPending = false;
            aimedAt = null;
        }
    }

    /// <summary>The game's Esc (pause) menu: its action toggles it, and while open it holds a pause.</summary>
    public class EscapeMenuToggleUnityEvent : MonoBehaviour
    {
        public AnimatorBoolToggler board;
        public InputAction action;
        public bool IsOpen { get; private set; }

        public void HandleActionStarted() => TrySetOpen(!IsOpen);

        public bool TrySetOpen(bool open)
        {
            if (open == IsOpen) return false;
            SetOpenState(open);
            return true;
        }

        public void SetOpenState(bool open)
        {
            if (open == IsOpen) return;
            IsOpen = open;
            board?.SetBool(open);
            if (open) PauseManager.Instance?.RequestPause(); else PauseManager.Instance?.ReleasePause();
            Console.WriteLine($"[game] Esc menu {(open ? "opened" : "closed")}");
        }

        public void ForceClose(bool instant) => SetOpenState(false);
    }
}
