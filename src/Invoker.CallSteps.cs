using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

internal sealed partial class Invoker
{
    /// <summary>
    /// The return type of a call that pushes nothing.
    /// </summary>
    private static readonly Type VoidType = typeof(void);

    private readonly ExecutionState state;
    private readonly Stack<StackSlot> stack = new Stack<StackSlot>();

    public Invoker(ExecutionState state)
    {
        this.state = state;
    }

    private static partial class EmitSupport
    {
        /// <summary>
        /// Builds and runs a one-instruction dynamic method; it throws where IL emission is not
        /// supported.
        /// </summary>
        private static bool CanEmit()
        {
            var probe = new DynamicMethod(string.Empty, typeof(bool), Type.EmptyTypes, typeof(EmitSupport), true);
            var generator = probe.GetILGenerator();
            generator.Emit(OpCodes.Ldc_I4_1);
            generator.Emit(OpCodes.Ret);
            return (bool)probe.Invoke(null, null);
        }
    }

    private StackSlot Pop()
    {
        return stack.Pop();
    }

    private void Push(StackSlot slot)
    {
        stack.Push(slot);
    }

    /// <summary>
    /// A non-virtual call of a virtual method cannot go through reflection, which always
    /// dispatches virtually, so it needs a stub or a delegate over the function pointer.
    /// </summary>
    private bool NeedsDirectCall(MethodBase method)
    {
        return !method.IsConstructor && method.IsVirtual && !method.IsAbstract;
    }

    /// <summary>
    /// The owner of a dynamic method: the type the running code is declared in, or, where there
    /// is none or it cannot own one (an interface, an array or an open generic type) and fallback
    /// is set, Invoker.
    /// </summary>
    private Type GetDynamicMethodOwner(Type owner, bool fallback)
    {
        if (fallback && (owner == null || owner.IsInterface || owner.IsArray || owner.ContainsGenericParameters))
        {
            return typeof(Invoker);
        }
        return owner;
    }

    private void EnterCall(ref ReentryGuard guard, MethodBase method, bool isVirtual)
    {
        guard.entered = true;
    }

    private void LeaveCall(ref ReentryGuard guard)
    {
        guard.entered = false;
    }

    private StackSlot ReadReference(ReferenceSlot reference)
    {
        return StackSlot.Create(reference.Value, reference.GetSlotType());
    }

    private void WriteReference(ReferenceSlot reference, StackSlot value)
    {
        reference.Value = value.GetValue();
    }

    private bool IsValueTypeReceiver(SlotMarker marker)
    {
        return marker.GetSlotType() != null && marker.GetSlotType().IsValueType;
    }

    /// <summary>
    /// Calls that must run from this assembly rather than through reflection: the integrity key,
    /// which answers only callers inside the assembly, and the assembly queries, which would see
    /// the reflection frames.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryInvokeInAssembly(MethodBase method, object instance, ref object result, object[] args)
    {
        if (method.DeclaringType == typeof(IntegrityKey) && method.Name == nameof(IntegrityKey.ComputeKey))
        {
            result = IntegrityKey.ComputeKey();
            return true;
        }
        if (method.DeclaringType == typeof(Assembly) && (method.Name == nameof(Assembly.GetCallingAssembly) || method.Name == nameof(Assembly.GetExecutingAssembly)))
        {
            result = typeof(Invoker).Assembly;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The Address accessor of a multi-dimensional array returns a managed pointer, which
    /// reflection cannot return, so it gives a reference to the element instead.
    /// </summary>
    private bool TryGetArrayAddress(MethodBase method, object instance, StackSlot[] slots, object[] args, bool isVirtual, ref object result)
    {
        Array array = instance as Array;
        if (array == null || method.Name != "Address")
        {
            return false;
        }
        var reference = new ArrayElementReference();
        reference.SetArray(array);
        reference.SetIndices(Array.ConvertAll(args, index => Convert.ToInt32(index)));
        reference.SetSlotType(array.GetType().GetElementType());
        result = reference;
        return true;
    }

    private object InvokeReflected(MethodBase method, object target, object[] args, bool isVirtual)
    {
        return method.Invoke(target, args);
    }

    private void Rethrow(Exception exception)
    {
        ExceptionDispatchInfo.Capture(exception).Throw();
    }
}
