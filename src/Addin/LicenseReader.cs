/*
 * Reads the licence file with the add-in's key. No key and no licence file ship with this build, and
 * it knows no way to verify one, so it refuses every licence: a() throws and nothing is read.
 */
using System;
using System.Collections.Generic;

namespace Addin
{
    internal class LicenseReader
    {
        private readonly string key;
        private readonly string path;

        public LicenseReader(string key, string path)
        {
            this.key = key;
            this.path = path;
        }

        /// <summary>Reads and verifies the licence file.</summary>
        public void a()
        {
            throw new InvalidOperationException("The licence " + path + " cannot be verified.");
        }

        public Guid d() => throw Unread();
        public string E() => throw Unread();
        public DateTime H() => throw Unread();
        public double C() => throw Unread();
        public IDictionary<string, string> F() => throw Unread();
        public DateTime b() => throw Unread();

        private static Exception Unread() => new InvalidOperationException("No licence was read.");
    }
}
