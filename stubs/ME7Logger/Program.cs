// Stand-in for ME7Logger, the outside logger program that the Logger tab runs; the real one reads
// the ECU over the K-line and cannot be had here. It takes the same arguments, reads the variables
// to log from the config, and writes a CSV log of a simulated car doing repeated full-throttle
// pulls in one gear, one row per sample at the given rate, until it is killed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace ME7Logger
{
    public static class Program
    {
        const string Usage = "usage: ME7Logger (-p PORT | -f) -s RATE -o FILE CONFIG";

        public static int Main(string[] args)
        {
            string port = null, outFile = null, config = null;
            bool ftdi = false;
            int rate = 0;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "-p" && value != null) { port = value; i++; }
                else if (args[i] == "-f") ftdi = true;
                else if (args[i] == "-s" && int.TryParse(value, out rate)) i++;
                else if (args[i] == "-o" && value != null) { outFile = value; i++; }
                else if (config == null && !args[i].StartsWith("-")) config = args[i];
                else return Fail("unknown argument " + args[i] + "\n" + Usage);
            }
            if ((port != null) == ftdi || rate <= 0 || outFile == null || config == null)
                return Fail(Usage);
            if (!File.Exists(config))
                return Fail("config not found: " + config);

            // Each variable line: ECU variable name, alias, unit; ';' or '#' start a comment.
            var variables = new List<string[]>();
            foreach (string line in File.ReadAllLines(config).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length != 3)
                    return Fail("config line not understood (ECU variable name, alias, unit): " + line);
                if (!Car.Aliases.Contains(fields[1]))
                    return Fail("variable " + fields[1] + " is not simulated; known: " + string.Join(" ", Car.Aliases));
                variables.Add(fields);
            }

            Console.WriteLine("Connecting through " + (ftdi ? "FTDI" : port) + " (stand-in: no ECU is read, the car is simulated)");
            Console.WriteLine("Logging " + variables.Count + " variables at " + rate + " Hz to " + outFile);
            using var writer = new StreamWriter(outFile);
            writer.WriteLine("ME7Logger stand-in log");
            writer.WriteLine("Started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            writer.WriteLine("TimeStamp," + string.Join(",", variables.Select(v => v[0])));
            writer.WriteLine("s," + string.Join(",", variables.Select(v => v[2])));
            writer.WriteLine("TIME," + string.Join(",", variables.Select(v => v[1])));
            writer.Flush();

            var car = new Car();
            var clock = Stopwatch.StartNew();
            for (long sample = 0; ; sample++)
            {
                double time = (double)sample / rate;
                while (clock.Elapsed.TotalSeconds < time)
                    Thread.Sleep(1);
                car.Step(1.0 / rate);
                writer.WriteLine(time.ToString("F3", CultureInfo.InvariantCulture) + ","
                    + string.Join(",", variables.Select(v => car.Value(v[1]).ToString("F2", CultureInfo.InvariantCulture))));
                writer.Flush();
                if (sample % rate == 0)
                    Console.WriteLine($"{time:F0} s: {sample} samples, {car.Value("EngineSpeed"):F0} 1/min");
            }
        }

        static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }

    /// <summary>
    /// A car in third gear: full-throttle pulls from 2500 to 6800 1/min, lifting off back down to
    /// 2500, a short cruise, and again.
    /// </summary>
    class Car
    {
        public static readonly string[] Aliases = { "EngineSpeed", "EngineLoad", "SelectedGear", "BoostPressureActual", "BoostPressureDesired", "BaroPressure", "WBAFR", "TargetAFRDriverRequest" };

        const double Baro = 1013;
        readonly Random _noise = new Random(1);
        double _rpm = 2500, _boost = Baro, _cruiseLeft = 2;
        bool _fullThrottle;

        public void Step(double seconds)
        {
            if (_fullThrottle)
            {
                // Less acceleration at high speed, where the drag grows.
                _rpm += (480 - 0.03 * (_rpm - 2500)) * seconds;
                _fullThrottle = _rpm < 6800;
            }
            else if (_rpm > 2500)
                _rpm = Math.Max(2500, _rpm - 600 * seconds);
            else if ((_cruiseLeft -= seconds) <= 0)
            {
                _fullThrottle = true;
                _cruiseLeft = 2;
            }
            // The turbo follows the desired pressure with a lag.
            _boost += (BoostDesired - _boost) * Math.Min(1, 2.5 * seconds);
        }

        double BoostDesired => _fullThrottle ? 2350 - 0.05 * (_rpm - 2500) : Baro - 50;

        public double Value(string alias)
        {
            double noise = _noise.NextDouble() - 0.5;
            return alias switch
            {
                "EngineSpeed" => _rpm + 10 * noise,
                "EngineLoad" => _fullThrottle ? 170 + 5 * noise : _rpm > 2500 ? 12 : 35,
                "SelectedGear" => 3,
                "BoostPressureActual" => _boost + 8 * noise,
                "BoostPressureDesired" => BoostDesired,
                "BaroPressure" => Baro,
                "WBAFR" => (_fullThrottle ? 11.6 : 14.7) + 0.2 * noise,
                _ => _fullThrottle ? 0.8 : 1.0,
            };
        }
    }
}
