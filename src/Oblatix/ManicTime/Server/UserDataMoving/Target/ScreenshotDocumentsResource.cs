/*
 * Transfer shape that identifies one screenshot's documents by user, environment, capture time and
 * sequence number. Create sets all four properties in one call.
 */
using System;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class ScreenshotDocumentsResource
    {
        public string OpenIdConnectUserId { get; set; }
        public string EnvironmentId { get; set; }
        public DateTimeOffset ScreenshotTime { get; set; }
        public long Sequence { get; set; }

        /// <summary>
        /// The first parameter keeps the property's capitalized name. Inside the initializer, the
        /// left side still binds to the property and the right side to the parameter.
        /// </summary>
        public static ScreenshotDocumentsResource Create(
            string OpenIdConnectUserId,
            string environmentId,
            DateTimeOffset screenshotTime,
            long sequence) =>
            new()
            {
                OpenIdConnectUserId = OpenIdConnectUserId,
                EnvironmentId = environmentId,
                ScreenshotTime = screenshotTime,
                Sequence = sequence
            };
    }
}
