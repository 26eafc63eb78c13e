/*
 * Runs one interpreted method call against an evaluation stack. InvokeMethod pops the arguments
 * and the receiver and converts each to its declared parameter type. It then tries
 * TryInvokeInAssembly, then TryGetArrayAddress, and finally reflection. For non-virtual calls that
 * pass NeedsDirectCall, the target is replaced by a DynamicMethod stub from DynamicMethodBuilder
 * when EmitSupport.IsSupported; otherwise it is wrapped in a typed delegate from DelegateFactory.
 * Both factories keep a per-method cache and lock on the cache dictionary. After the call,
 * reference arguments and reference receivers are written back in a finally block, and EnterCall
 * and LeaveCall bracket the whole call with one ReentryGuard.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

internal sealed partial class Invoker
{
    private delegate object InvokeHandler(object target, object[] args);
    private delegate void BindingCallback(Invoker invoker, StackSlot slot);

    /// <summary>
    /// Pairs the one-byte value returned by MethodFlags.GetValue with a callback that receives the
    /// invoker and a stack slot.
    /// </summary>
    private struct InvocationKey
    {
        public readonly byte KeyCode;
        public readonly BindingCallback Callback;

        public InvocationKey(MethodFlags flags, BindingCallback callback)
        {
            KeyCode = flags.GetValue();
            Callback = callback;
        }
    }

    /// <summary>
    /// Holds a single flag and is passed by ref to both EnterCall and LeaveCall, so both work on
    /// the same copy for one call.
    /// </summary>
    private struct ReentryGuard
    {
        public bool entered;
    }

    /// <summary>
    /// Builds a delegate bound to a target and to a method's raw function pointer, so the method
    /// can be called through a method of the delegate type instead of through the method itself.
    /// The delegate type and that method are cached per MethodBase.
    /// </summary>
    private static class DelegateFactory
    {
        /// <summary>
        /// Maps each method to its delegate type and to the method looked up on that type. All
        /// reads and writes happen inside the Monitor lock in ResolveDelegate.
        /// </summary>
        private static readonly Dictionary<MethodBase, KeyValuePair<Type, MethodInfo>> cache = new Dictionary<MethodBase, KeyValuePair<Type, MethodInfo>>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object CreateDelegate(object target, MethodBase method, out MethodInfo invokeMethod)
        {
            var entry = ResolveDelegate(method);
            // Uses the delegate's (object, IntPtr) constructor with the method's function pointer.
            // The delegate therefore calls that exact code body with target bound, without any
            // virtual dispatch.
            var handler = (Delegate)Activator.CreateInstance(entry.Key, new object[] { target, method.MethodHandle.GetFunctionPointer() });
            // The caller invokes this method with the delegate as its target and passes the
            // original argument array unchanged.
            invokeMethod = entry.Value;
            return handler;
        }

        private static KeyValuePair<Type, MethodInfo> ResolveDelegate(MethodBase method)
        {
            // Holding the lock across lookup and insert keeps two threads from both missing and
            // then both calling Dictionary.Add for the same key, which would throw on the
            // duplicate.
            System.Threading.Monitor.Enter(cache);
            try
            {
                var entry = default(KeyValuePair<Type, MethodInfo>);
                if (cache.TryGetValue(method, out entry))
                {
                    return entry;
                }
                // A constructor is not a MethodInfo, so it is treated as returning VoidType and
                // gets an Action-style delegate.
                Type returnType = (method as MethodInfo)?.ReturnType ?? VoidType;
                bool hasResult = !(returnType == VoidType);
                var parameters = method.GetParameters();
                // Nine is the largest parameter count the nested Action9 and Func9 types accept. A
                // method with ten parameters throws here, with the count formatted into the
                // message.
                if (parameters.Length > 9)
                {
                    throw new Exception(string.Format(ResourceStrings.bet(120001207), parameters.Length));
                }
                // Holds one slot per parameter plus one for the result type, which goes last. For
                // example, bool M(int, string) gives [int, string, bool], which has length 3 and
                // selects Func2.
                var typeArguments = new Type[parameters.Length + (hasResult ? 1 : 0)];
                for (var index = 0; index < parameters.Length; index++)
                {
                    var parameterType = parameters[index].ParameterType;
                    // By-ref and pointer types cannot be generic type arguments, so they are
                    // rejected before MakeGenericType would fail.
                    if (parameterType.IsByRef || parameterType.IsPointer)
                    {
                        throw new Exception(ResourceStrings.bet(120001125));
                    }
                    typeArguments[index] = parameterType;
                }
                if (hasResult)
                {
                    typeArguments[typeArguments.Length - 1] = returnType;
                }
                Type delegateType = hasResult ? GetFuncType(typeArguments) : GetActionType(typeArguments);
                // The method is looked up by a name taken from ResourceStrings and is cached
                // together with the delegate type.
                MethodInfo invokeMethod = delegateType.GetMethod(ResourceStrings.bet(120001492));
                entry = new KeyValuePair<Type, MethodInfo>(delegateType, invokeMethod);
                cache.Add(method, entry);
                return entry;
            }
            finally
            {
                System.Threading.Monitor.Exit(cache);
            }
        }

        /// <summary>
        /// The length includes the result type, so length 1 means no parameters and picks Func0,
        /// and length 10 picks Func9. Other lengths return null; the nine-parameter check keeps the
        /// length at most 10.
        /// </summary>
        private static Type GetFuncType(Type[] typeArguments)
        {
            switch (typeArguments.Length)
            {
                case 1:
                    return typeof(Func0<>).MakeGenericType(typeArguments);
                case 2:
                    return typeof(Func1<,>).MakeGenericType(typeArguments);
                case 3:
                    return typeof(Func2<,,>).MakeGenericType(typeArguments);
                case 4:
                    return typeof(Func3<,,,>).MakeGenericType(typeArguments);
                case 5:
                    return typeof(Func4<,,,,>).MakeGenericType(typeArguments);
                case 6:
                    return typeof(Func5<,,,,,>).MakeGenericType(typeArguments);
                case 7:
                    return typeof(Func6<,,,,,,>).MakeGenericType(typeArguments);
                case 8:
                    return typeof(Func7<,,,,,,,>).MakeGenericType(typeArguments);
                case 9:
                    return typeof(Func8<,,,,,,,,>).MakeGenericType(typeArguments);
                case 10:
                    return typeof(Func9<,,,,,,,,,>).MakeGenericType(typeArguments);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Length 0 maps to the non-generic NoArgAction, because MakeGenericType needs a generic
        /// definition. Lengths 1 to 9 map to the Action type with that many parameters.
        /// </summary>
        private static Type GetActionType(Type[] typeArguments)
        {
            switch (typeArguments.Length)
            {
                case 0:
                    return typeof(NoArgAction);
                case 1:
                    return typeof(Action1<>).MakeGenericType(typeArguments);
                case 2:
                    return typeof(Action2<,>).MakeGenericType(typeArguments);
                case 3:
                    return typeof(Action3<,,>).MakeGenericType(typeArguments);
                case 4:
                    return typeof(Action4<,,,>).MakeGenericType(typeArguments);
                case 5:
                    return typeof(Action5<,,,,>).MakeGenericType(typeArguments);
                case 6:
                    return typeof(Action6<,,,,,>).MakeGenericType(typeArguments);
                case 7:
                    return typeof(Action7<,,,,,,>).MakeGenericType(typeArguments);
                case 8:
                    return typeof(Action8<,,,,,,,>).MakeGenericType(typeArguments);
                case 9:
                    return typeof(Action9<,,,,,,,,>).MakeGenericType(typeArguments);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The number in each name is the parameter count. The Func types put the result type in
        /// their last type parameter, so Func0's T0 is its result.
        /// </summary>
        internal delegate void NoArgAction();
        internal delegate void Action1<in T0>(T0 arg0);
        internal delegate void Action2<in T0, in T1>(T0 arg0, T1 arg1);
        internal delegate void Action9<in T0, in T1, in T2, in T3, in T4, in T5, in T6, in T7, in T8>(T0 arg0, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8);
        internal delegate void Action4<in T0, in T1, in T2, in T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);
        internal delegate void Action3<in T0, in T1, in T2>(T0 arg0, T1 arg1, T2 arg2);
        internal delegate void Action5<in T0, in T1, in T2, in T3, in T4>(T0 arg0, T1 arg1, T2 arg2, T3 arg3, T4 arg4);
        internal delegate void Action6<in T0, in T1, in T2, in T3, in T4, in T5>(T0 arg0, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5);
        internal delegate void Action7<in T0, in T1, in T2, in T3, in T4, in T5, in T6>(T0 arg0, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6);
        internal delegate void Action8<in T0, in T1, in T2, in T3, in T4, in T5, in T6, in T7>(T0 arg0, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7);
        internal delegate T9 Func9<in T0, in T1, in T2, in T3, in T4, in T5, in T6, in T7, in T8, out T9>(T0 arg0, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8);
        internal delegate T0 Func0<out T0>();
        internal delegate T1 Func1<in T0, out T1>(T0 arg0);
        internal delegate T2 Func2<in T0, in T1, out T2>(T0 arg0, T1 arg1);
        internal delegate T3 Func3<in T0, in T1, in T2, out T3>(T0 arg0, T1 arg1, T2 arg2);
        internal delegate T4 Func4<in T0, in T1, in T2, in T3, out T4>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);
        internal delegate T5 Func5<in T0, in T1, in T2, in T3, in T4, out T5>(T0 arg0, T1 arg1, T2 arg2, T3 arg3, T4 arg4);
        internal delegate T6 Func6<in T0, in T1, in T2, in T3, in T4, in T5, out T6>(T0 arg0, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5);
        internal delegate T7 Func7<in T0, in T1, in T2, in T3, in T4, in T5, in T6, out T7>(T0 arg0, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6);
        internal delegate T8 Func8<in T0, in T1, in T2, in T3, in T4, in T5, in T6, in T7, out T8>(T0 arg0, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7);
    }

    private static partial class EmitSupport
    {
        /// <summary>
        /// Set once by the static constructor. Any exception thrown while CanEmit probes counts as
        /// unsupported, which sends InvokeMethod to the DelegateFactory path instead.
        /// </summary>
        public static readonly bool IsSupported;

        static EmitSupport()
        {
            try
            {
                IsSupported = CanEmit();
            }
            catch
            {
                IsSupported = false;
            }
        }
    }

    /// <summary>
    /// Emits a static stub that loads every argument and calls the target with call or callvirt.
    /// InvokeMethod then uses the stub in place of the original method.
    /// </summary>
    private static class DynamicMethodBuilder
    {
        /// <summary>
        /// Maps each target method to its emitted stub. Access is serialized by locking on this
        /// dictionary.
        /// </summary>
        private static readonly Dictionary<MethodBase, MethodInfo> cache = new Dictionary<MethodBase, MethodInfo>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MethodBase CreateDynamicMethod(Invoker invoker, ExecutionState state, MethodBase method, bool isVirtual)
        {
            System.Threading.Monitor.Enter(cache);
            try
            {
                MethodInfo dynamicMethod = null;
                if (cache.TryGetValue(method, out dynamicMethod))
                {
                    return dynamicMethod;
                }
                MethodInfo methodInfo = method as MethodInfo;
                Type returnType = null;
                if (methodInfo != null)
                {
                    returnType = methodInfo.ReturnType;
                }
                else
                {
                    returnType = VoidType;
                }
                ParameterInfo[] parameters = method.GetParameters();
                Type[] parameterTypes = null;
                // A static target's stub has exactly the target's parameters. An instance target's
                // stub gets an extra leading parameter for the receiver.
                if (method.IsStatic)
                {
                    parameterTypes = new Type[parameters.Length];
                    for (var index = 0; index < parameters.Length; index++)
                    {
                        parameterTypes[index] = parameters[index].ParameterType;
                    }
                }
                else
                {
                    parameterTypes = new Type[parameters.Length + 1];
                    var declaringType = method.DeclaringType;
                    // An instance method on a value type needs its receiver as a managed pointer,
                    // and the stub then uses plain call. For example, Point.Offset(int) gives the
                    // stub parameters [Point&, int].
                    if (declaringType.IsValueType)
                    {
                        declaringType = declaringType.MakeByRefType();
                        isVirtual = false;
                    }
                    parameterTypes[0] = declaringType;
                    for (var index = 0; index < parameters.Length; index++)
                    {
                        parameterTypes[index + 1] = parameters[index].ParameterType;
                    }
                }
                var name = string.Empty;
                if (dynamicMethod == null)
                {
                    // The final true asks the JIT to skip visibility checks, so the stub can call
                    // non-public members. The owner type comes from GetDynamicMethodOwner applied
                    // to the state's declaring type.
                    dynamicMethod = new DynamicMethod(name, returnType, parameterTypes, invoker.GetDynamicMethodOwner(state.GetDeclaringType(), true), true);
                }
                var generator = ((DynamicMethod)dynamicMethod).GetILGenerator();
                // Pushes stub arguments 0 to n-1 in order, so the stack matches the target's
                // signature with the receiver first. With three stub parameters this emits ldarg
                // 0, 1 and 2.
                for (var index = 0; index < parameterTypes.Length; index++)
                {
                    generator.Emit(OpCodes.Ldarg, (short)index);
                }
                ConstructorInfo constructor = method as ConstructorInfo;
                if (constructor != null)
                {
                    generator.Emit(isVirtual ? OpCodes.Callvirt : OpCodes.Call, constructor);
                }
                else
                {
                    generator.Emit(isVirtual ? OpCodes.Callvirt : OpCodes.Call, (MethodInfo)method);
                }
                generator.Emit(OpCodes.Ret);
                cache.Add(method, dynamicMethod);
                return dynamicMethod;
            }
            finally
            {
                System.Threading.Monitor.Exit(cache);
            }
        }
    }

    /// <summary>
    /// Groups a session, a source, a writer and a position. Dispose releases Stream and Buffer but
    /// leaves Primary untouched.
    /// </summary>
    private sealed class Scope : IDisposable
    {
        public Session Primary;
        public Source Stream;
        public Writer Buffer;
        public long Position;

        public void Dispose()
        {
            // Stream is disposed through a local copy, so the Stream field keeps its reference;
            // Buffer is set to null after disposal.
            IDisposable stream = Stream;
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
            if (Buffer != null)
            {
                Buffer.Dispose();
                Buffer = null;
            }
        }
    }

    /// <summary>
    /// A uint tag with an optional payload. The one-argument constructor leaves the payload null.
    /// </summary>
    private struct TaggedValue
    {
        private readonly uint tag;
        private readonly object value;

        public TaggedValue(uint tag)
        {
            this.tag = tag;
            value = null;
        }

        public TaggedValue(uint tag, object value)
        {
            this.tag = tag;
            this.value = value;
        }
    }

    /// <summary>
    /// Identifies a call target by the method's reference identity plus the virtual flag. The same
    /// method called virtually and non-virtually therefore gives two distinct keys.
    /// </summary>
    private struct MethodKey : IEquatable<MethodKey>
    {
        private readonly MethodBase method;
        private readonly bool isVirtual;

        public MethodKey(MethodBase method, bool isVirtual)
        {
            this.method = method;
            this.isVirtual = isVirtual;
        }

        public MethodBase GetMethod()
        {
            return method;
        }

        public bool IsVirtualCall()
        {
            return isVirtual;
        }

        public override int GetHashCode()
        {
            return GetMethod().GetHashCode() ^ IsVirtualCall().GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj is MethodKey)
            {
                var other = (MethodKey)obj;
                return Equals(other);
            }
            return false;
        }

        public bool Equals(MethodKey other)
        {
            // The casts to object force a reference comparison instead of any == operator that
            // MethodBase or its subclasses may define.
            return (object)GetMethod() == (object)other.GetMethod() && IsVirtualCall() == other.IsVirtualCall();
        }
    }

    private sealed class TypedName
    {
        private string name;
        private Type type;

        public TypedName()
        {
        }
    }

    /// <summary>
    /// Orders pairs by value with the given comparison and breaks ties by key in descending order.
    /// For example, (1, "a") against (2, "a") with equal values gives 2.CompareTo(1) = 1, so the
    /// entry with key 2 sorts first.
    /// </summary>
    private sealed class KeyedComparer<T0> : IComparer<KeyValuePair<int, T0>>
    {
        private readonly Comparison<T0> comparison;

        public KeyedComparer(Comparison<T0> comparison)
        {
            this.comparison = comparison;
        }

        public int Compare(KeyValuePair<int, T0> x, KeyValuePair<int, T0> y)
        {
            var result = comparison(x.Value, y.Value);
            if (result == 0)
            {
                return y.Key.CompareTo(x.Key);
            }
            return result;
        }
    }

    /// <summary>
    /// Runs one interpreted call. It pops the arguments and then the receiver, dispatches through
    /// several paths, writes by-ref arguments and the receiver back, and pushes the result unless
    /// the return type is void.
    /// </summary>
    private void InvokeMethod(MethodBase method, bool isVirtual)
    {
        // Only non-virtual calls that pass NeedsDirectCall(method) use a stub or delegate. Virtual
        // calls always go through the remaining dispatch paths.
        bool useDelegate = !isVirtual && NeedsDirectCall(method);
        if (useDelegate && EmitSupport.IsSupported)
        {
            // The stub is always static, and for an instance target it has an extra leading
            // receiver parameter. As a result, the loop below pops the receiver as argument 0 and
            // the !method.IsStatic branch is skipped.
            method = DynamicMethodBuilder.CreateDynamicMethod(this, state, method, isVirtual);
        }
        ParameterInfo[] parameters = method.GetParameters();
        int count = parameters.Length;
        var slots = new StackSlot[count];
        var args = new object[count];
        var guard = default(ReentryGuard);
        try
        {
            EnterCall(ref guard, method, isVirtual);
            // Arguments are popped from the last one down, because the last pushed argument is on
            // top. The original slots are kept so that reference arguments can be written back
            // later.
            for (int index = count - 1; index >= 0; index--)
            {
                StackSlot slot = Pop();
                slots[index] = slot;
                var reference = slot as ReferenceSlot;
                if (reference != null)
                {
                    // The reference is dereferenced so that the value it points to, not the
                    // reference itself, is converted and passed.
                    slot = ReadReference(reference);
                }
                // A slot carrying its own type is converted to that type first, then converted again
                // to the declared parameter type before it is boxed into args.
                if (slot.GetSlotType() != null)
                {
                    slot = StackSlot.Create(null, slot.GetSlotType()).Assign(slot);
                }
                // Creating an empty slot of the parameter type and assigning into it converts the
                // popped value to that type before it is boxed.
                var converted = StackSlot.Create(null, parameters[index].ParameterType).Assign(slot);
                args[index] = converted.GetValue();
            }
            StackSlot instanceSlot = null;
            // The receiver was pushed before the arguments, so it is popped only after all of
            // them.
            if (!method.IsStatic)
            {
                instanceSlot = Pop();
                if (instanceSlot != null && instanceSlot.GetSlotType() != null)
                {
                    instanceSlot = StackSlot.Create(null, instanceSlot.GetSlotType()).Assign(instanceSlot);
                }
            }
            object result = null;
            object instance = null;
            try
            {
                if (method.IsConstructor)
                {
                    // Activator.CreateInstance allocates a new object, including through
                    // non-public constructors. It does not run the constructor on the popped
                    // receiver, so the receiver must be a ReferenceSlot that the new object is
                    // written into below.
                    result = Activator.CreateInstance(method.DeclaringType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
                    if (!(instanceSlot is ReferenceSlot))
                    {
                        throw new InvalidOperationException();
                    }
                    instance = result;
                }
                else
                {
                    if (instanceSlot != null)
                    {
                        var target = instanceSlot;
                        var targetReference = instanceSlot as ReferenceSlot;
                        if (targetReference != null)
                        {
                            target = ReadReference(targetReference);
                        }
                        instance = target.GetValue();
                    }
                    try
                    {
                        // Each step returns false to pass the call on to the next:
                        // TryInvokeInAssembly, then the null check, then TryGetArrayAddress, then
                        // reflection.
                        if (!TryInvokeInAssembly(method, instance, ref result, args))
                        {
                            // Only a virtual instance call on a null receiver throws here. A
                            // non-virtual call with a null receiver goes on to the later paths.
                            if (isVirtual && !method.IsStatic && instance == null)
                            {
                                throw new NullReferenceException();
                            }
                            if (!TryGetArrayAddress(method, instance, slots, args, isVirtual, ref result))
                            {
                                var callee = method;
                                var callTarget = instance;
                                // When emitting is unavailable, the bound delegate becomes the
                                // call target and the method looked up on its type becomes the
                                // callee. The argument array is passed unchanged.
                                if (useDelegate && !EmitSupport.IsSupported)
                                {
                                    MethodInfo invokeMethod;
                                    callTarget = DelegateFactory.CreateDelegate(instance, method, out invokeMethod);
                                    callee = invokeMethod;
                                }
                                result = InvokeReflected(callee, callTarget, args, isVirtual);
                            }
                        }
                    }
                    catch (TargetInvocationException exception)
                    {
                        // Unwraps the reflection wrapper so the interpreted code sees the
                        // exception the callee actually threw. If there is no inner exception, the
                        // wrapper itself is rethrown.
                        Exception inner = exception.InnerException ?? exception;
                        Rethrow(inner);
                    }
                }
            }
            finally
            {
                // This runs even when the call throws. Reflection stores updated ref and out
                // values back into args, and this loop copies them into the referenced storage.
                for (int index = 0; index < slots.Length; index++)
                {
                    var reference = slots[index] as ReferenceSlot;
                    if (reference != null)
                    {
                        var value = args[index];
                        WriteReference(reference, StackSlot.Create(value, null));
                    }
                }
                if (instance != null)
                {
                    var instanceReference = instanceSlot as ReferenceSlot;
                    if (instanceReference != null)
                    {
                        // A receiver reference that is a SlotMarker is written back only when
                        // IsValueTypeReceiver(marker) allows it. Other reference receivers are always
                        // written back.
                        var writeBack = true;
                        var marker = instanceReference as SlotMarker;
                        if (marker != null)
                        {
                            writeBack = IsValueTypeReceiver(marker);
                        }
                        if (writeBack)
                        {
                            // The receiver is written back typed as the declaring type, so changes
                            // made to a boxed value-type receiver reach its original storage. For
                            // constructors, this is how the new object reaches the caller.
                            WriteReference(instanceReference, StackSlot.Create(instance, method.DeclaringType));
                        }
                    }
                }
            }
            // Constructors are not MethodInfo, so they push nothing here.
            var methodInfo = method as MethodInfo;
            if (methodInfo != null)
            {
                var returnType = methodInfo.ReturnType;
                if (returnType != VoidType)
                {
                    Push(StackSlot.Create(result, returnType));
                }
            }
        }
        finally
        {
            // Paired with EnterCall in the same try, so the guard is released even if popping,
            // conversion or dispatch throws.
            LeaveCall(ref guard);
        }
    }
}
