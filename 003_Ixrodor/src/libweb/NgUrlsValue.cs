/*
 * Wraps a Uri and exposes its parts as strings, each computed on first read and cached in its
 * field so later reads reuse it. GetPart maps an NgUrlsPart value to the matching property, and
 * Query is read from the Uri directly without caching.
 */
using System;

namespace Ixrodor {
    internal class NgUrlsValue {
        private readonly Uri url; 
        private string whole;
        private string sock;
        private string host;
        private string port;
        private string path;
        private string file;
        private string dir; 

        public NgUrlsValue(Uri url) {
            this.url=url;
        }

        public string Whole {
            get {
                if(whole!=null) return whole;

                // OriginalString keeps the text as it was given to the Uri, not a normalized form.
                return whole=url.OriginalString;
            }
        }

        public string Sock {
            get {
                if(sock!=null) return sock;

                // Uri.Port gives the scheme's default when no port is written, so an http URL for
                // host a.b yields "a.b:80".
                return sock=url.Host+":"+Port;
            }
        }

        public string Host {
            get {
                if(host!=null) return host;

                return host=url.Host;
            }
        }

        public string Port {
            get {
                if(port!=null) return port;

                return port=url.Port.ToString();
            }
        }

        public string Path {
            get {
                if(path!=null) return path;

                // Trailing slashes are trimmed and one is added back, so "/a/b" and "/a/b//" both
                // give "/a/b/", and "/" stays "/".
                return path=url.AbsolutePath.TrimEnd(new char[] { '/' })+"/";
            }
        }

        public string File {
            get {
                if(file!=null) {
                    return file;
                }

                int i = url.AbsolutePath.LastIndexOf('/');
                
                if(i<0) {
                    return file=string.Empty;
                }

                // Takes the text after the last slash: "/a/b.txt" gives "b.txt", and "/a/" gives
                // an empty string.
                return file=url.AbsolutePath.Substring(i+1);
            }
        }

        public string Dir {
            get {
                if (dir!=null) {
                    return dir;
                }

                int i = url.AbsolutePath.LastIndexOf('/');

                if(i<0) {
                    return dir=string.Empty;
                }

                // Keeps the last slash, so "/a/b.txt" gives "/a/".
                return dir=url.AbsolutePath.Substring(0, i+1);
            }
        }

        public string GetPart(NgUrlsPart part) {
            switch(part) {
                case NgUrlsPart.Whole: return Whole;
                case NgUrlsPart.Sock: return Sock;
                case NgUrlsPart.Host: return Host;
                case NgUrlsPart.Port: return Port;
                case NgUrlsPart.Path: return Path;
                case NgUrlsPart.File: return File;
                case NgUrlsPart.Dir: return Dir;
                case NgUrlsPart.Query: return url.Query;
                // Any value not listed above throws.
                default: throw new ArgumentException(); }}}}
