/*
 * Unit tests pinning down the Core library's behavior: LINQ queries over maybe, result and
 * completion values must stop at the first missing, failed, cancelled or interrupted step without
 * running later steps, and tryTo, Hash, ListString, EquatableBase and Required each get their own
 * checks. The stopping tests share one pattern: a later step sets a local flag, and the flag must
 * still be false at the end.
 */
using System;
using System.Threading.Tasks;
using Core.Collections;
using Core.Monads;
using Core.Objects;
using Core.Strings;
using Xunit;
using static Core.Monads.AttemptFunctions;
using static Core.Monads.MonadFunctions;

namespace Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Equality rests only on the two [Equatable] properties, Name and Version; Note varies
        /// between keys that must still compare equal, which shows that unmarked properties are
        /// ignored.
        /// </summary>
        private class Key : EquatableBase
        {
            public Key(string name, int version, string note)
            {
                Name = name;
                Version = version;
                Note = note;
            }

            [Equatable]
            public string Name { get; }

            [Equatable]
            public int Version { get; }

            public string Note { get; }
        }

        [Fact]
        public void MaybeQueryStopsAtFirstNone()
        {
            var reached = false;
            // Sets reached when called, so the final assertion proves the query never evaluated
            // this step after none<int>() gave no value.
            IMaybe<int> mark()
            {
                reached = true;
                return 2.Some();
            }

            // Both steps have values, so the select runs: 1 + 2 gives Some(3).
            var some = from a in 1.Some() from b in 2.Some() select a + b;
            var empty = from a in none<int>() from b in mark() select a + b;

            Assert.True(some.If(out var sum));
            Assert.Equal(3, sum);
            Assert.True(empty.IsNone);
            Assert.False(reached);
        }

        [Fact]
        public void ResultQueryStopsAtFirstFailureAndKeepsException()
        {
            var reached = false;
            // Step b is a failure carrying its message, so the tryTo lambda in step c must not
            // run, and the exception read back afterwards is b's.
            var result =
                from a in 1.Success()
                from b in "Step failed".Failure<int>()
                from c in tryTo(() => { reached = true; return 3; })
                select a + b + c;

            Assert.False(result.If(out _, out var exception));
            Assert.Equal("Step failed", exception.Message);
            Assert.False(reached);
            Assert.True((from a in 1.Success() from b in 2.Success() select a + b).If(out var sum));
            Assert.Equal(3, sum);
        }

        [Fact]
        public async Task CompletionQueryStopsAtFirstCancelledOrInterruptedStep()
        {
            var reached = false;
            // Wraps a value in an already finished task holding a completed result, so each query
            // step is awaited like real async work.
            Task<ICompletion<int>> completed(int value) => Task.FromResult(value.Completed());
            Task<ICompletion<int>> mark()
            {
                reached = true;
                return completed(3);
            }

            var sum = await (from a in completed(1) from b in completed(2) select a + b);
            Assert.True(sum.If(out var value, out _));
            Assert.Equal(3, value);

            var failure = new InvalidOperationException("Step interrupted");
            // Step b is interrupted with failure; the result must hand back that very exception
            // instance, reachable both through If and through IfInterrupted.
            var stopped = await (from a in completed(1)
                from b in Task.FromResult(interrupted<int>(failure))
                from c in mark()
                select a + b + c);
            Assert.False(stopped.If(out _, out var anyException));
            Assert.True(anyException.If(out var exception));
            Assert.Same(failure, exception);
            Assert.True(stopped.IfInterrupted(out _));

            // The same query in method-call form: a cancelled step halts the chain, and because a
            // cancellation carries no exception, IfNot yields none.
            var halted = await completed(1).SelectMany(async a => await Task.FromResult(cancelled<int>()), (a, b) => a + b)
                .SelectMany(_ => mark(), (a, c) => a + c);
            Assert.True(halted.IfCancelled());
            Assert.True(halted.IfNot(out var noException));
            Assert.True(noException.IsNone);

            // A task that faults itself, instead of returning an interrupted completion, still
            // becomes an interrupted result holding the same exception.
            var thrown = await (from a in completed(1) from b in Task.FromException<ICompletion<int>>(failure) select a + b);
            Assert.True(thrown.IfInterrupted(out var thrownException));
            Assert.Same(failure, thrownException);
            Assert.False(reached);
        }

        [Fact]
        public void TryToTurnsThrowIntoFailure()
        {
            // tryTo turns a thrown exception into a failure instead of letting it escape, and
            // IfNot hands back the original exception type.
            Assert.True(tryTo(() => 1).If(out var value));
            Assert.Equal(1, value);
            Assert.True(tryTo<int>(() => throw new InvalidOperationException("Thrown")).IfNot(out var exception));
            Assert.IsType<InvalidOperationException>(exception);
        }

        [Fact]
        public void HashFindsReplacesMovesAndThrowsOnMissingKey()
        {
            var hash = new Hash<string, int> { ["a"] = 1 };

            // The third argument of Find decides whether a computed value for a missing key is
            // stored: "b" with false is returned but not added, while "c" with true is added.
            Assert.Equal(1, hash.Find("a", _ => 9, true));
            Assert.Equal(2, hash.Find("b", _ => 2, false));
            Assert.False(hash.ContainsKey("b"));
            Assert.Equal(3, hash.Find("c", _ => 3, true));
            Assert.Equal(3, hash["c"]);

            // Replace gives the old value when the key existed ("a" goes from 1 to 10) and none
            // when it did not, though it still adds that key ("d" gets 4).
            Assert.True(hash.Replace("a", 10).If(out var old));
            Assert.Equal(1, old);
            Assert.True(hash.Replace("d", 4).IsNone);
            Assert.Equal(4, hash["d"]);

            // Move re-keys an entry and keeps its value ("a"'s 10 ends up under "e"); moving a
            // missing key does nothing and adds no target.
            hash.Move("a", "e");
            hash.Move("missing", "f");
            Assert.False(hash.ContainsKey("a"));
            Assert.Equal(10, hash["e"]);
            Assert.False(hash.ContainsKey("f"));

            // The indexer throws on a missing key, while Map reports it as none.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => hash["missing"]);
            Assert.True(hash.Map("missing").IsNone);
        }

        [Fact]
        public void ListStringAppendsUniqueItemsAndJoins()
        {
            // The first text is the constructor's, and each text assigned later is appended after
            // the separator.
            var listString = new ListString("message", " | ");
            listString.Text = "Analysis: 1 second";
            listString.Text = "Check limit: 5";
            Assert.Equal("message | Analysis: 1 second | Check limit: 5", (string) listString);

            // With the third argument true, a text already present ("word", the initial one) is
            // not appended again, so only "other" is added.
            var words = new ListString("word", "; ", true);
            words.Text = "word";
            words.Text = "other";
            Assert.Equal("word; other", words.ToString());
        }

        [Fact]
        public void EquatableBaseComparesMarkedProperties()
        {
            var key = new Key("file.sql", 1, "first");

            // Equal despite different notes, with equal hash codes as well; a different Version or
            // Name breaks equality.
            Assert.Equal(key, new Key("file.sql", 1, "second"));
            Assert.Equal(key.GetHashCode(), new Key("file.sql", 1, "second").GetHashCode());
            Assert.NotEqual(key, new Key("file.sql", 2, "first"));
            Assert.NotEqual(key, new Key("other.sql", 1, "first"));
        }

        [Fact]
        public void RequiredThrowsWithMessageOrFallsBackForText()
        {
            // On none, a string Required returns its argument as a fallback, while an int Required
            // throws an exception whose message is that argument.
            Assert.Equal("?", none<string>().Required("?"));
            Assert.Equal("root", "root".Some().Required("?"));
            Assert.Equal(5, 5.Some().Required("Missing"));

            var exception = Assert.ThrowsAny<Exception>(() => none<int>().Required("Missing"));
            Assert.Equal("Missing", exception.Message);
        }
    }
}
