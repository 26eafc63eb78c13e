/*
 * Drives the Invoker's non-public Push, InvokeMethod and Pop through reflection: arguments are
 * pushed in order, InvokeMethod takes them off the stack and calls the method, and the result is
 * popped back. The facts check that arguments are converted to parameter types, that the virtual
 * flag picks the override or the declared method, that a method's result depends on running inside
 * the invoker, and that Address on a multi-dimensional array yields a writable element reference.
 */
using System;
using System.Reflection;
using Xunit;

/// <summary>
/// Runs calls through the interpreter's call step, as the program's hidden code would.
/// </summary>
public class RuntimeTests
{
    private static StackSlot Call(Invoker invoker, MethodBase method, bool isVirtual, params object[] arguments)
    {
        // The parameter-type list picks the Push overload that takes one StackSlot.
        MethodInfo push = typeof(Invoker).GetMethod("Push", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(StackSlot) }, null);
        foreach (object argument in arguments)
        {
            push.Invoke(invoker, new object[] { StackSlot.Create(argument, null) });
        }
        try
        {
            typeof(Invoker).GetMethod("InvokeMethod", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(invoker, new object[] { method, isVirtual });
        }
        catch (TargetInvocationException e)
        {
            // Unwrapping lets Assert.Throws see the exception the called method raised, such as
            // DivideByZeroException.
            throw e.InnerException;
        }
        // Pop returns the slot InvokeMethod left on the stack.
        return (StackSlot)typeof(Invoker).GetMethod("Pop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(invoker, null);
    }

    [Fact]
    public void GivesTheIntegrityKeyOnlyInsideTheAssembly()
    {
        // A direct call gives 0, while the invoker built with IntegrityKey's type gives a nonzero
        // value that repeats on a second call.
        Assert.Equal(0, IntegrityKey.ComputeKey());
        var invoker = new Invoker(new ExecutionState(typeof(IntegrityKey)));
        MethodInfo computeKey = typeof(IntegrityKey).GetMethod("ComputeKey", BindingFlags.Static | BindingFlags.NonPublic);
        long key = (long)Call(invoker, computeKey, false).GetValue();
        Assert.NotEqual(0, key);
        Assert.Equal(key, Call(invoker, computeKey, false).GetValue());
        // A plain reflection call outside the invoker also gives 0.
        Assert.Equal(0L, computeKey.Invoke(null, null));
    }

    [Fact]
    public void PopsArgumentsConvertsThemAndPushesTheResult()
    {
        var invoker = new Invoker(new ExecutionState(null));
        // The instance is pushed first: "b.c" is the target, '.' and '-' the arguments.
        Assert.Equal("b-c", Call(invoker, typeof(string).GetMethod("Replace", new[] { typeof(char), typeof(char) }), true, "b.c", '.', '-').GetValue());
        // The ints 7 and 3 are converted to long for Max(long, long), and the long 7 is pushed
        // back.
        Assert.Equal(7L, Call(invoker, typeof(Math).GetMethod("Max", new[] { typeof(long), typeof(long) }), false, 7, 3).GetValue());
        // A non-virtual call of a virtual method runs the declared method, not the override.
        Assert.Equal("1.2", Call(invoker, typeof(object).GetMethod("ToString"), true, new Version(1, 2)).GetValue());
        Assert.Equal("System.Version", Call(invoker, typeof(object).GetMethod("ToString"), false, new Version(1, 2)).GetValue());
        // Dividing by 0 throws, and the exception reaches the caller as it was raised.
        Assert.Throws<DivideByZeroException>(() => Call(invoker, typeof(Math).GetMethod("DivRem", new[] { typeof(int), typeof(int), typeof(int).MakeByRefType() }), false, 1, 0, 0));
    }

    [Fact]
    public void ReferencesAnElementOfAMultiDimensionalArray()
    {
        var invoker = new Invoker(new ExecutionState(null));
        var array = new int[2, 2];
        // Address on int[2,2] with 1 and 0 returns a reference, so setting Value changes array[1,
        // 0].
        var reference = (ArrayElementReference)Call(invoker, typeof(int[,]).GetMethod("Address"), false, array, 1, 0);
        reference.Value = 5;
        Assert.Equal(5, array[1, 0]);
        var copy = (ArrayElementReference)reference.Clone();
        // A clone refers to the same element, and CopyFrom with a plain int slot throws
        // ArgumentOutOfRangeException.
        Assert.True(copy.IsSameAs(reference));
        Assert.Throws<ArgumentOutOfRangeException>(() => copy.CopyFrom(StackSlot.Create(1, null)));
    }
}
