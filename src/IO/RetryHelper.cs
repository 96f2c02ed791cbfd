/*
 * Runs an action or a function until it succeeds or has failed MaxCount times, sleeping a fixed
 * delay after each failed attempt except the last. The count and the delay come from the
 * executable's configuration file when an instance is built. They default to 3 attempts and 3000
 * ms when a key is missing or is not an integer. After the last failure the exception is either
 * rethrown or its message logged, as the caller chooses. The three DoWithRetry overloads share the
 * same loop and differ only in what they call.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging.IO
{
    public class RetryHelper
    {
        /// <summary>
        /// App setting key for the attempt count, which includes the first attempt as well as the
        /// retries.
        /// </summary>
        public static readonly string Key_NoOfAllowedRetryForFileOperations =
            "NoOfRetriesAllowed_ForFailedFileOperations";

        public static readonly string Key_DelayBetweenFailedFileOperations =
            "DelayBetweenRetries_ForFailedFailedFileOperations";

        public RetryHelper()
        {
            this.MaxCount = GetAllowedNoOfRetriesForFailedFileOperations();
            this.SleepMillisecondsBetweenRetries = GetDelayBetweenFailedFileOperations();
        }

        public int MaxCount { get; set; }

        public int SleepMillisecondsBetweenRetries { get; set; }

        /// <summary>
        /// Opens the configuration file on every call and returns the key's value, or an empty
        /// string when the key is absent. Callers parse that string themselves.
        /// </summary>
        public static string GetValueFromAppSettings(string appSettingKey)
        {
            Log.Detailed.Require(!String.IsNullOrEmpty(appSettingKey));
            var returnValue = String.Empty;

            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (config != null && config.AppSettings.Settings != null &&
                config.AppSettings.Settings.AllKeys != null &&
                config.AppSettings.Settings.AllKeys.Contains(appSettingKey))
            {
                returnValue = config.AppSettings.Settings[appSettingKey].Value;
            }
            return returnValue;
        }

        public static int GetAllowedNoOfRetriesForFailedFileOperations()
        {
            int n;
            // An empty or non-numeric value fails TryParse and falls back to 3. A value of zero or
            // below is kept, and it still gives one attempt, because the loop body runs before the
            // count is checked.
            if (!Int32.TryParse(GetValueFromAppSettings(Key_NoOfAllowedRetryForFileOperations), out n))
                n = 3;
            return n;
        }

        public static int GetDelayBetweenFailedFileOperations()
        {
            int n;
            // Falls back to 3000 milliseconds in the same way.
            if (!Int32.TryParse(GetValueFromAppSettings(Key_DelayBetweenFailedFileOperations), out n))
                n = 3000;
            return n;
        }

        /// <summary>
        /// Example with MaxCount 3: attempts 1 and 2 fail, and each is followed by a sleep. Attempt
        /// 3 fails, the count reaches 3, and the exception is rethrown or logged with no sleep
        /// after it. A success at any attempt ends the loop at once.
        /// </summary>
        public void DoWithRetry(Action action, bool throwExceptionOnFailure)
        {
            int currentRetryCount = 0;
            bool actionSucceeded = false;

            do
            {
                try
                {
                    action();
                    actionSucceeded = true;
                }
                catch (Exception ex)
                {
                    currentRetryCount++;
                    if (currentRetryCount >= MaxCount)
                    {
                        if (throwExceptionOnFailure)
                        {
                            // A bare throw keeps the original stack trace.
                            throw;
                        }
                        else
                        {
                            // Only the message is logged, and the caller gets no sign that the
                            // action failed.
                            Log.Detailed.LogInformation(ex.Message);
                        }
                    }
                    else
                    {
                        Thread.Sleep(this.SleepMillisecondsBetweenRetries);
                    }
                }
            }
            while (!actionSucceeded && currentRetryCount < MaxCount);
        }

        /// <summary>
        /// Returns the function's value, or default(T) when every attempt failed and failures are
        /// not thrown.
        /// </summary>
        public T DoWithRetry<T>(Func<T> function, bool throwExceptionOnFailure)
        {
            int currentRetryCount = 0;
            bool actionSucceeded = false;

            T result = default(T);
            do
            {
                try
                {
                    result = function();
                    actionSucceeded = true;
                }
                catch (Exception ex)
                {
                    currentRetryCount++;
                    if (currentRetryCount >= MaxCount)
                    {
                        if (throwExceptionOnFailure)
                        {
                            throw;
                        }
                        else
                        {
                            Log.Detailed.LogInformation(ex.Message);
                        }
                    }
                    else
                    {
                        Thread.Sleep(this.SleepMillisecondsBetweenRetries);
                    }
                }
            }
            while (!actionSucceeded && currentRetryCount < MaxCount);

            return result;
        }

        /// <summary>
        /// The same param value is passed to every attempt.
        /// </summary>
        public void DoWithRetry<T>(Action<T> action, T param, bool throwExceptionOnFailure)
        {
            int currentRetryCount = 0;
            bool actionSucceeded = false;

            do
            {
                try
                {
                    action(param);
                    actionSucceeded = true;
                }
                catch (Exception ex)
                {
                    currentRetryCount++;
                    if (currentRetryCount >= MaxCount)
                    {
                        if (throwExceptionOnFailure)
                        {
                            throw;
                        }
                        else
                        {
                            Log.Detailed.LogInformation(ex.Message);
                        }
                    }
                    else
                    {
                        Thread.Sleep(this.SleepMillisecondsBetweenRetries);
                    }
                }
            }
            while (!actionSucceeded && currentRetryCount < MaxCount);
        }
    }
}
