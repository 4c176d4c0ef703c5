// Stand-in for the Minecraft client in the launch tests: the version JSON names GameStub as its
// main class. It prints each argument on its own line, then exits with code 0; "--exit N" makes it
// exit with N (a crash), and "--wait" keeps it running for 120 s, long enough to be killed, then
// exits.
public class GameStub {
    public static void main(String[] args) throws Exception {
        int code = 0;
        boolean wait = false;
        for (int i = 0; i < args.length; i++) {
            System.out.println(args[i]);
            if (args[i].equals("--exit") && i + 1 < args.length) code = Integer.parseInt(args[i + 1]);
            if (args[i].equals("--wait")) wait = true;
        }
        System.out.flush();
        if (wait) Thread.sleep(120_000);
        System.exit(code);
    }
}
