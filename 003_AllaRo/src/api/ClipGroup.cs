/*
 * Holds a named list of Clip objects together with one invert flag, with no logic beyond storing
 * them.
 */
using System.Collections.Generic;

namespace AllaRo.api {
    public class ClipGroup {
        private string name = "Clip Group";
        private List<Clip> clips = new List<Clip>();
        private bool invert;

        public string getName() {
            return this.name;
        }

        /// <summary>
        /// Returns the internal list itself, so callers add or remove clips through it.
        /// </summary>
        public List<Clip> getClips() {
            return this.clips;
        }

        public bool getInvert() {
            return this.invert;
        }

        public void setName(string name) {
            this.name = name;
        }

        public void setInvert(bool invert) {
            this.invert = invert;
        }
    }
}
