/*
 * Polls a service state through caller-supplied callbacks until it reads 1, reporting each change
 * to observe and throwing TimeoutException once the clock passes the deadline.
 */
using System;

public static class NativeServiceStop {
    public static void Wait(Func<int> query, Func<bool> request, long timeout,
        Func<long> clock, Action<int> delay, Action<int> observe) {
        long deadline = clock() + timeout;
        bool asked = false;
        int last = -1;
        while (true) {
            int state = query();
            if (state != last) {
                observe(state);
                last = state;
            }
            if (state == 1) return;
            long remaining = deadline - clock();
            if (remaining <= 0) throw new TimeoutException(
                "Dienst nicht STOPPED; SCM-Status " + state);
            // The request is retried on each pass until it returns true and is never sent while
            // the state is 3; after a success the state is queried again at once, without a delay.
            if (request != null && !asked && state != 3) {
                asked = request();
                if (asked) {
                    continue;
                }
            }
            delay((int)Math.Min(250, Math.Max(0, deadline - clock())));
        }
    }
}
