/*
 * Checks a telemetry attribute name before it is sent, throwing ArgumentNullException for null and
 * ArgumentException for an over-long name or one with characters outside the allowed set; the
 * event and transaction services each create an instance and call Validate once per attribute.
 */
using System;
using System.Text.RegularExpressions;

namespace Melnotro.Core.Diagnostics.Telemetry.Helpers
{
    internal sealed class AttributeNameValidator
    {
        private const int AttributeNameMaxLength = 255;

        /// <summary>
        /// Allows one or more word characters, colons or dots, so an empty name fails here:
        /// "Melnotro.order_id" passes, "order-id" throws.
        /// </summary>
        private static readonly Regex attributeNameSymbolsRegex = new Regex(@"^[\w:\.]+$", RegexOptions.Compiled);

        public void Validate(string attributeName)
        {
            if (attributeName == null)
            {
                throw new ArgumentNullException(nameof(attributeName), "Attribute name cannot be null");
            }

            // The limit is inclusive: a 255-character name passes and a 256-character one throws.
            if (attributeName.Length > AttributeNameMaxLength)
            {
                throw new ArgumentException($"Attribute name {attributeName} is too long. It must be shorter than {AttributeNameMaxLength} symbols.");
            }

            if (!attributeNameSymbolsRegex.IsMatch(attributeName))
            {
                throw new ArgumentException($"Attribute name {attributeName} is not valid. It must have the following format: {attributeNameSymbolsRegex}");
            }
        }
    }
}
