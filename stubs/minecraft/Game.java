// Stand-in for the Minecraft Forge 1.20.1 game, which is not rebuilt: it logs the player and the
// memory it was given to logs/latest.log in its game folder, as the real game logs, stays a moment and exits.
import java.lang.management.ManagementFactory;
import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;

public class Game {
    public static void main(String[] args) throws Exception {
        String username = "", gameDir = ".";
        for (int i = 0; i + 1 < args.length; i++) {
            if (args[i].equals("--username")) username = args[i + 1];
            if (args[i].equals("--gameDir")) gameDir = args[i + 1];
        }
        Path logs = Files.createDirectories(Paths.get(gameDir, "logs"));
        String log = "Setting user: " + username + "\nJVM arguments: " + ManagementFactory.getRuntimeMXBean().getInputArguments() + "\n";
        Files.write(logs.resolve("latest.log"), log.getBytes("UTF-8"));
        Thread.sleep(3000);
    }
}
