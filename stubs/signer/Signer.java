// Stand-in for the printer maker's signer jar: hands its command line (jarsigner's) on to
// the JDK's jarsigner.
public class Signer {
    public static void main(String[] args) throws Exception {
        sun.security.tools.jarsigner.Main.main(args);
    }
}
