using System;

namespace Vellevan.Core
{
    /// <summary>
    /// Synthesis - the whole way a Made Sound becomes samples. It takes what a sound
    /// DESCRIBES and writes the sample stream, computed at the moment you ask.
    /// </summary>
    public static class Synth
    {
        /// <summary>Samples per second.</summary>
        public const int Rate = 32000;

        /// <summary>
        /// Most tail a sound keeps however long its release or echo claim - a safety
        /// against a release left absurdly long, never a length to ask for.
        /// </summary>
        public const float MostTail = 4f;

        /// <summary>
        /// The loudness a Loop is rendered at, in decibels as <see cref="Loudness"/> measures
        /// them - so tunes of very different writing come out level.
        /// </summary>
        public const double LoopLoudness = -25;

        /// <summary>The frequency of a note, in hertz - 0 is C in the lowest octave.</summary>
        public static double Hertz(int note) => 16.351597831287414 * Math.Pow(2, note / 12.0);

        /// <summary>
        /// The note a name stands for - C D E F G A B, with # or b after and an
        /// octave digit on the end ('E5', 'C#3', 'Bb4'). -1 when the name is not
        /// a note.
        /// </summary>
        public static int Note(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            // Each letter appears in both cases, so index / 2 gives the letter's position in C D E
            // F G A B.
            int letter = "CcDdEeFfGgAaBb".IndexOf(name[0]);
            if (letter < 0) return -1;
            int within = new[] { 0, 2, 4, 5, 7, 9, 11 }[letter / 2];
            int i = 1;
            if (i < name.Length && name[i] == '#') { within += 1; i++; }
            else if (i < name.Length - 1 && name[i] == 'b') { within -= 1; i++; }
            // The octave must be the final character and one digit from 0 to 8, so "C10" and "C#"
            // are rejected.
            if (i != name.Length - 1 || name[i] < '0' || name[i] > '8') return -1;
            int note = (name[i] - '0') * 12 + within;
            // This rejects Cb0, which would be -1. Notes run from 0 (C0) up to 107 (B8).
            return note < 0 || note >= 108 ? -1 : note;
        }

        /// <summary>The name of a note - 'C4', 'F#5' ...</summary>
        public static string NoteName(int note)
        {
            string[] letters = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
            // For notes 0 to 107 this is the inverse of Note, always naming with sharps.
            return letters[((note % 12) + 12) % 12] + (note / 12);
        }

        /// <summary>The nearest written note to a tone's frequency - so a read tone lands where it sits.</summary>
        public static int NearestNote(double hertz)
        {
            if (hertz <= 0) return 0;
            // Frequencies at or below zero, and results below C0 or above B8, are clamped to 0 or
            // 107.
            return Math.Max(0, Math.Min(107, (int)Math.Round(12 * Math.Log(hertz / 16.351597831287414, 2))));
        }

        /// <summary>How long a sound is heard, in seconds - its notes only, for a Loop.</summary>
        public static double Seconds(MadeSoundDef def)
        {
            double notes = def.NotesSeconds;
            return def.Loop ? notes : notes + Tail(def);
        }

        /// <summary>The tail a one-shot keeps - its longest release, and how long its echoes take to quieten.</summary>
        static double Tail(MadeSoundDef def)
        {
            double release = 0;
            foreach (VoiceDef v in def.Voices) release = Math.Max(release, v.Release);
            double echo = 0;
            if (def.Echo > 0.001f)
            {
                // This is the number of repeats for the echo to fall under 2 percent. With an echo
                // of 0.5, log 0.02 / log 0.5 is 5.64, so 6 repeats. The 0.8 cap matches the Echo
                // method.
                int repeats = (int)Math.Ceiling(Math.Log(0.02) / Math.Log(Math.Min(0.8f, def.Echo)));
                echo = repeats * def.EchoTime;
            }
            // The tail is capped at MostTail, so a huge release or echo time cannot grow the
            // render past 4 s of tail.
            return Math.Min(MostTail, release + echo);
        }

        /// <summary>
        /// What a sound will COST to render, in note-samples - the sum, over its
        /// voices, of every struck note: its length with the steps that hold it,
        /// plus the release it plays out after, times the passes a repeating voice
        /// makes over the sound's notes, times the samples a second.
        /// 
        /// Counted from the sheet alone: a rest costs nothing, a held step only as
        /// part of the note it holds, and a voice played once is one pass.
        /// </summary>
        public static long Work(MadeSoundDef def)
        {
            double body = def.NotesSeconds;
            double cost = 0;
            foreach (VoiceDef v in def.Voices)
            {
                if (v.Steps == null || v.Steps.Length == 0) continue;
                double period = 0;                               // seconds, per pass over the steps

                for (int i = 0; i < v.Steps.Length; i++)
                {
                    if (v.Steps[i] == 0 || v.Steps[i] == 1) continue;    // a rest, or a held step
                    int spans = 1;                               // the step's slices - one for a single step,
                    while (i + spans < v.Steps.Length            // or all the run a lengthened note spans
                        && v.Steps[i + spans] == 1) spans++;
                    period += (double)spans * v.Time + v.Release;  // time + release, seconds
                }

                // A repeating voice counts its passes over the sound's notes the same way Voice
                // does, with the 1e-9 keeping an exact fit to one less pass.
                double passes = v.Repeat && v.Pass > 0 ? Math.Max(1, Math.Ceiling(body / v.Pass - 1e-9)) : 1;
                cost += period * passes * Rate;
            }
            // The cost is held under long's range before the cast, so a huge sheet saturates
            // instead of overflowing.
            return (long)Math.Min(cost, (double)long.MaxValue / 2);
        }

        /// <summary>The sound a made sound describes, as signed samples from -1 to 1. Mono, at <see cref="Rate"/>.</summary>
        public static float[] Render(MadeSoundDef def) { return Render(def, out _); }

        /// <summary>
        /// The same, and how loud it RENDERED - the LOUDEST sample leaving the
        /// renderer, before the safety's own trim under it, since that trim is not the
        /// sound's level.
        /// </summary>
        public static float[] Render(MadeSoundDef def, out float loudest)
        {
            loudest = 0f;
            // A sound that reports a problem renders as one silent sample, so callers always get a
            // non-empty array and a loudest of 0.
            if (def.Problem() != null) return new float[1];

            // This is the same length the Seconds method reports for a loop, so a loop's rendered
            // length always matches what it says.
            double notes = def.NotesSeconds;                         // the notes the writing fills
            // The body is at least one sample, which keeps the wrap below from taking a remainder
            // by zero.
            int body = Math.Max(1, (int)Math.Round(notes * Rate));   // the length a loop is rendered at
            // The extra sample beyond the rounded-up tail keeps the last release sample from
            // falling off the end.
            int tail = (int)Math.Ceiling(Tail(def) * Rate) + 1;      // a little beyond - the release and echo
            float[] mix = new float[body + tail];
            // The seed hangs on the name alone, so renaming a sound changes its noise.
            uint seed = Seed(def.Name);

            for (int i = 0; i < def.Voices.Count; i++)
                Voice(def.Voices[i], mix, body, seed + (uint)i * 2654435761u);

            float[] sound;
            if (def.Loop)
            {
                // A loop repeats forever, so its body is rendered for ITS OWN length and
                // whatever the render made beyond it - a note held past the final barline,
                // a release the last note left - is wrapped back to the beginning instead
                // of being cut off at the join. An echo over it wraps the same way.
                sound = new float[body];
                // Every sample past the body folds back by its index modulo the body. A tail
                // longer than the body wraps more than once, and each wrap adds in.
                for (int i = 0; i < mix.Length; i++) sound[i % body] += mix[i];
                // The echo runs after the fold, so its repeats wrap around the loop as well.
                Echo(sound, def, true);
            }
            else
            {
                sound = mix;
                Echo(sound, def, false);
            }

            // The gain a render is scaled by, applied to every sample of it. A loop is
            // rated by how loud it IS, where a one-shot takes the sound's own volume.
            float gain = def.Loop ? 1f : def.Volume;
            if (def.Loop)
            {
                Loudness(sound, out double peak, out double whole);
                // Silence, or near it, keeps a gain of 1 rather than being boosted without limit.
                // For example, a loop reading -31 dB gets a gain of 10^(6/20), about 2.0.
                if (whole > -90) gain = (float)Math.Pow(10, (LoopLoudness - whole) / 20);
            }

            // The loudest value is taken after the gain but before the trim, so a figure above 1
            // tells the caller the trim happened.
            loudest = 0f;
            for (int i = 0; i < sound.Length; i++)
            {
                sound[i] *= gain;
                float a = Math.Abs(sound[i]);
                if (a > loudest) loudest = a;
            }
            if (loudest > 1f)                                // too many voices at once - turn the whole sound down,
            {                                                // so its balance stays what it is written to be
                // Scaling to 0.98 rather than 1 leaves a little headroom under full scale, and
                // every sample gets the same factor.
                float back = 0.98f / loudest;
                for (int i = 0; i < sound.Length; i++) sound[i] *= back;
            }

            return sound;
        }

        /// <summary>
        /// How loud a sound IS, in decibels of weighted power: the loudest it reads
        /// over any stretch of about 400 ms (top) and its level over the whole (whole).
        /// 
        /// Each frequency is weighted by the ear's own sensitivity (the A curve, with
        /// its 2 dB offset), the power is taken over Hann windows of 2048 samples every
        /// 1024 samples (50 percent overlapped) - top the loudest run of twelve of
        /// those, whole the mean of them all. Public for the studio's own check and
        /// its tests.
        /// </summary>
        public static void Loudness(float[] samples, out double top, out double whole)
        {
            // Decibels reports -100 for silence, so the results are the same whether the input is
            // empty or all zeros.
            top = whole = -100;                               // nothing loud enough to hear
            if (samples == null || samples.Length == 0) return;

            double[] re = new double[2048], im = new double[2048],      // the worked-over window, its imaginary
                     w = new double[2048];                             // part, and a Hann window to tame it
            for (int n = 0; n < 2048; n++)
                w[n] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / 2047);

            const int half = 1024;                                      // 2048 samples a window, 50% overlapped
            double[] frame = new double[1024];                          // the weighting contribution of each bin
            for (int bin = 1; bin < half; bin++)
            {
                // The weighting is a FUNCTION of frequency, not of bins, so the curve is
                // sampled at this analysis's frequencies - computed once, not per window
                // (about 15.6 Hz a bin; bin 0, the DC term, is left out).
                double f2 = Math.Pow(bin * (double)Rate / 2048, 2);
                // These are the four corner frequencies of the A curve, squared (20.6, 107.7,
                // 737.9 and 12194 Hz), evaluated at each bin's frequency.
                double curve = 1.48693636e8 * f2 * f2 / ((f2 + 424.36000000000007) * Math.Sqrt((f2 + 11599.29) * (f2 + 544496.4099999999)) * (f2 + 1.48693636e8));
                // The curve is squared because it is applied to power. 1.5849 is 10^0.2, the
                // curve's 2 dB offset in power terms.
                frame[bin] = curve * curve * 1.5849;
            }

            // This is the number of 1024-sample blocks needed to cover the samples, rounded up,
            // and never fewer than one.
            int blocks = Math.Max(1, (samples.Length - 1) / half + 1);  // one per 1024 samples
            double[] power = new double[blocks];
            double summed = 0;
            for (int block = 0; block < blocks; block++)
            {
                // Windows start half a block early, so the first one is centred on sample 0. Any
                // part of a window outside the samples reads as zero.
                int start = block * half - half / 2;                    // the window sits either side of its block
                double gain = 0;
                for (int i = 0; i < 2048; i++)
                {
                    int at = start + i;
                    bool inside = at >= 0 && at < samples.Length;
                    re[i] = inside ? samples[at] * w[i] : 0;
                    im[i] = 0;
                    // Only the window's energy over real samples counts, so a partly filled edge
                    // window is not read as quieter than it is.
                    if (inside) gain += w[i] * w[i];                    // normalised by what is fed through
                }
                // A block skipped here keeps a power of 0 but still counts in the mean below.
                if (gain < 1e-9) { continue; }

                Fft(re, im);
                double sum = 0;
                for (int bin = 1; bin < half; bin++)
                    sum += (re[bin] * re[bin] + im[bin] * im[bin]) * frame[bin];

                // The factor of 2 folds in the mirrored half of the spectrum, which the sum over
                // bins 1 to 1023 leaves out.
                power[block] = 2 * sum / (2048 * gain);             // the weighted power for the block,
                summed += power[block];                            // and its share of the whole
            }

            // 400 ms is twelve and a half of the 1024-sample blocks, rounded to twelve -
            // the whole is the mean of every block, top the highest any run got once it fills.
            whole = Decibels(summed / blocks);
            // 400 ms is 12.5 blocks, and Math.Round rounds that to the even 12. A sound shorter
            // than twelve blocks uses all of its blocks as one window.
            int size = Math.Max(1, Math.Min(blocks, (int)Math.Round(400 * Rate / 1000.0 / half)));
            double running = 0, peak = 0;
            for (int block = 0; block < blocks; block++)
            {
                running += power[block];
                // This keeps a running sum over the last size blocks, so each step costs the same
                // however long the sound is.
                if (block >= size) running -= power[block - size];      // dropped again as the window slides on
                if (block >= size - 1)                                  // only once a full window has fallen in
                    peak = Math.Max(peak, running / size);
            }
            top = Decibels(peak);
        }

        static double Decibels(double power) => power <= 1e-10 ? -100 : 10 * Math.Log10(power);

        /// <summary>In-place radix-2 FFT, sign convention re[k] = sum_n re[n] cos + im[n] sin.</summary>
        public static void Fft(double[] re, double[] im)
        {
            // The length must be a power of two (2048 here), and im must be the same length, or
            // the bit reversal pairs the wrong indices.
            int n = re.Length;

            // bit-reversal permutation
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }

            // iterative butterflies
            for (int len = 2; len <= n; len <<= 1)
            {
                // The negative angle gives the forward transform. The twiddle factor is advanced
                // by complex multiplication instead of calling cos and sin at every k.
                double ang = -2 * Math.PI / len;
                double wc = Math.Cos(ang), ws = Math.Sin(ang);
                for (int i = 0; i < n; i += len)
                {
                    double cr = 1, ci = 0;
                    for (int k = 0; k < len / 2; k++)
                    {
                        int a = i + k, b = i + k + len / 2;
                        double tr = re[b] * cr - im[b] * ci;
                        double ti = re[b] * ci + im[b] * cr;
                        re[b] = re[a] - tr; im[b] = im[a] - ti;
                        re[a] += tr; im[a] += ti;

                        double ncr = cr * wc - ci * ws;
                        ci = cr * ws + ci * wc;
                        cr = ncr;
                    }
                }
            }
        }

        /// <summary>A stable seed from a name - the same sound is the same every run.</summary>
        static uint Seed(string name)
        {
            // This is 32-bit FNV-1a, with its offset basis and prime.
            uint hash = 2166136261;
            string s = name ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];                       // each 16-bit char, the multiply wrapping at 32 bits
                hash ^= c;
                hash *= 16777619;
            }
            // A zero seed is replaced because xorshift stays at zero forever once it gets there.
            return hash != 0 ? hash : 0x2545F491;
        }

        /// <summary>
        /// One voice, played through the body - the sound's notes and everything it
        /// is given to say on them - mixed into the mix. Repeated over the body when
        /// the voice repeats, filtered, then added at the voice's volume.
        /// </summary>
        static void Voice(VoiceDef v, float[] mix, int body, uint seed)
        {
            if (v.Steps.Length == 0 || v.Volume <= 0f) return;

            float[] line = new float[mix.Length];
            double pass = v.Time * Rate;
            // This counts the passes needed to cover the body, rounded up. The 1e-9 keeps an exact
            // fit from adding one more pass through floating-point error.
            int passes = v.Repeat ? Math.Max(1, (int)Math.Ceiling(body / (v.Steps.Length * pass) - 1e-9)) : 1;
            // The same guard as the seed: xorshift state must not be zero.
            uint noise = seed == 0 ? 1u : seed;

            for (int p = 0; p < passes; p++)
            {
                for (int s = 0; s < v.Steps.Length; s++)
                {
                    byte step = v.Steps[s];
                    if (step == 0 || step == 1) continue;                  // a rest, or a held step

                    // A step is written long by holding the next one - so a note is a step and
                    // the steps that continue it.
                    int span = 1;
                    while (s + span < v.Steps.Length && v.Steps[s + span] == 1) span++;
                    double start = ((double)p * v.Steps.Length + s) * pass;
                    // Later steps only start later, so once one starts past the body the rest of
                    // that pass is skipped.
                    if (start >= body) { break; }                          // nothing after the music's length gets played
                    // A repeating voice is cut at the end of the body, so its last note does not
                    // run past where it starts over; a voice played once keeps its full length.
                    double length = Math.Min(span * pass, v.Repeat ? body - start : double.MaxValue);
                    // Step 2 sounds at the voice's own pitch, and a written step at the
                    // equal-tempered note its number names, counted from 3.
                    double hertz = step == 2 ? v.Pitch : Hertz(step - 3);
                    // The start is rounded to a whole sample, but the length is passed on
                    // unrounded.
                    OneNote(v, line, (int)Math.Round(start), length, hertz, ref noise);
                }
            }

            // Filtering runs on the voice's own line before it is mixed, so one voice's filter
            // never touches another voice.
            Filter(line, v.LowPass, true);
            Filter(line, v.HighPass, false);

            for (int i = 0; i < mix.Length; i++) mix[i] += line[i] * v.Volume;
        }

        /// <summary>One note of one voice - its shape, its vibrato, its bend - written into the voice's own line.</summary>
        static void OneNote(VoiceDef v, float[] line, int start, double length, double hertz, ref uint noise)
        {
            int play = Math.Max(1, (int)Math.Round(length));
            // Release, attack and decay are each at least one sample, so the divisions below never
            // divide by zero.
            int release = Math.Max(1, (int)Math.Round(v.Release * Rate));
            // The tail is cut at the end of the line, which is why a one-shot's mix is sized with
            // Tail.
            int end = Math.Min(line.Length, start + play + release);
            double attack = Math.Max(1, v.Attack * Rate);
            double decay = Math.Max(1, v.Decay * Rate);

            // Duty is kept within 0.05 to 0.95, so the square never collapses to a constant.
            double phase = 0, held = 0, duty = Math.Max(0.05, Math.Min(0.95, v.Duty));
            double vib = v.Vibrato > 0 ? 2 * Math.PI * v.VibratoSpeed / Rate : 0;
            bool noisy = v.Wave == Wave.Noise;
            // Noise holds one random value per cycle of its tone, so its pitch sets how coarse the
            // buzz sounds.
            double last = noisy ? Next(ref noise) : 0;

            for (int at = start; at < end; at++)
            {
                int i = at - start;
                double level;
                if (i < play)                                // against the note itself
                {
                    if (i < attack) level = (double)i / attack;
                    else if (i < attack + decay)
                    {
                        double amount = 1 - (i - attack) / decay;
                        level = v.Sustain + (1 - v.Sustain) * amount * amount;
                    }
                    else level = v.Sustain;
                    // The level reached at the end of the note is kept, so the release fades from
                    // wherever the note got to, even mid-attack.
                    held = level;
                }
                else                                        // and the tail after it, as it fades
                {
                    // The release falls on a squared curve from the held level to zero over the
                    // release length.
                    double amount = 1 - (double)(i - play) / release;
                    level = held * amount * amount;
                }

                // it slides over its length, and a vibrato waves it either side
                double bend = v.Bend != 0 ? v.Bend * Math.Min(1, (double)i / play) : 0;
                if (vib > 0) bend += v.Vibrato * Math.Sin(vib * i);
                double tone = bend != 0 ? hertz * Math.Pow(2, bend / 12) : hertz;

                // how fast the shape advances - capped under the nyquist so a high note stays clean
                double step = Math.Min(noisy ? 1 : 0.5, tone / Rate);

                double value;
                switch (v.Wave)
                {
                    case Wave.Square:
                        value = phase < duty ? 1 : -1;
                        value += Blep(phase, step);
                        // The second correction sits at the falling edge, where phase equals duty.
                        value -= Blep((phase + 1 - duty) % 1, step);
                        // A ±1 square with duty d averages 2d - 1. Subtracting that centres it.
                        value -= 2 * duty - 1;              // remove the duty cycle's offset, so the wave sits around zero
                        break;
                    case Wave.Saw: value = 2 * phase - 1 - Blep(phase, step); break;
                    case Wave.Triangle: value = 1 - 4 * Math.Abs(phase - 0.5); break;
                    case Wave.Noise: value = last; break;
                    default: value = Math.Sin(2 * Math.PI * phase); break;
                }

                phase += step;
                if (phase >= 1) { phase -= 1; if (noisy) last = Next(ref noise); }
                line[at] += (float)(value * level);
            }
        }

        /// <summary>A 32-bit xorshift, its low 24 bits as a value from -1 to 1 - so the same buzz every render.</summary>
        static double Next(ref uint state)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // The low 24 bits divided by 2^23, minus 1, give a value from -1 up to just under 1.
            return (state & 0xFFFFFF) / 8388608.0 - 1;
        }

        /// <summary>the correction that rounds off the saw's corner into a band that holds at any pitch.</summary>
        static double Blep(double phase, double dp)
        {
            // Within one step of the wrap, these quadratic pieces smooth the jump instead of
            // leaving a hard edge.
            if (phase < dp) { double x = phase / dp; return x + x - x * x - 1; }
            if (phase > 1 - dp) { double x = (phase - 1) / dp; return x * x + x + x + 1; }
            return 0;
        }

        /// <summary>The game's own filter - one pole, twice over, run up the line - and how it differences its high.</summary>
        static void Filter(float[] line, float hertz, bool low)
        {
            if (hertz <= 0) return;
            // The cutoff is capped at 0.45 of the rate, keeping the one-pole coefficient in range
            // for cutoffs above Nyquist.
            double cut = 1 - Math.Exp(-2 * Math.PI * Math.Min((double)hertz, Rate * 0.45) / Rate);
            double a = 0, b = 0;
            for (int i = 0; i < line.Length; i++)
            {
                a += (line[i] - a) * cut;
                b += (a - b) * cut;
                // The high pass is the input minus twice the first stage plus the second, which is
                // the input with the two-pole low pass differenced out.
                line[i] = (float)(low ? b : line[i] - 2 * a + b);     // a remainder: two approximations of the same curve, differenced
            }
        }

        /// <summary>
        /// The sound's echo - each repeat the echo time later and quieter by the echo's
        /// amount. A sound that runs on wraps each repeat around to its beginning,
        /// which is what an echo is heard as over a tune repeating.
        /// </summary>
        static void Echo(float[] sound, MadeSoundDef def, bool loop)
        {
            if (def.Echo <= 0.001f) return;
            // The cap also keeps the log in Tail from dividing by log(1), which is 0.
            float fade = Math.Min(0.8f, def.Echo);                  // at most 0.8, so the repeats always die away
            int delay = Math.Max(1, (int)Math.Round(def.EchoTime * Rate));
            if (!loop)
            {
                for (int i = delay; i < sound.Length; i++) sound[i] += sound[i - delay] * fade;
                return;
            }

            // A loop's end wraps into its beginning the moment it ends, so a repeat that
            // falls beyond the tune's own length arrives where it WOULD arrive, counted
            // around the loop. The repeats are laid down one after another from the sound
            // as it was, each quieter than the last, until they fall under 2 percent or
            // 64 of them have been laid.
            int body = sound.Length;
            // Repeats read from this copy of the dry sound, so one repeat never feeds the next.
            // Each level is a fresh, quieter copy.
            float[] said = (float[])sound.Clone();                  // the sound before any repeat of it
            float amount = fade;
            for (int level = 1; amount >= 0.02f && level <= 64; level++)
            {
                // The product is taken in long so that a large level times delay cannot overflow
                // before the modulo. For example, a fade of 0.5 lays 0.5, 0.25, 0.125, 0.0625 and
                // 0.03125, then stops when the next amount, 0.015625, is under 0.02.
                int at = (int)((long)level * delay % body);
                for (int i = 0; i < body; i++)
                {
                    int hear = i + at;
                    if (hear >= body) hear -= body;
                    sound[hear] += said[i] * amount;
                }
                amount *= fade;
            }
        }

        /// <summary>A sound as a 16-bit mono WAV - what the studio plays and saves.</summary>
        public static byte[] Wav(float[] samples)
        {
            int data = samples.Length * 2;
            byte[] bytes = new byte[44 + data];
            // These helpers write little-endian values, as RIFF requires.
            void Text(int at, string s) { for (int i = 0; i < s.Length; i++) bytes[at + i] = (byte)s[i]; }
            void Int(int at, int v) { bytes[at] = (byte)v; bytes[at + 1] = (byte)(v >> 8); bytes[at + 2] = (byte)(v >> 16); bytes[at + 3] = (byte)(v >> 24); }
            void Short(int at, int v) { bytes[at] = (byte)v; bytes[at + 1] = (byte)(v >> 8); }

            Text(0, "RIFF"); Int(4, 36 + data); Text(8, "WAVE");
            Text(12, "fmt "); Int(16, 16); Short(20, 1); Short(22, 1);
            // The byte rate is Rate times 2 and the block align is 2, because one channel carries
            // 2 bytes a sample.
            Int(24, Rate); Int(28, Rate * 2); Short(32, 2); Short(34, 16);
            Text(36, "data"); Int(40, data);

            for (int i = 0; i < samples.Length; i++)
            {
                // Samples are clamped to ±1 first, then scaled by 32767, so -1 maps to -32767,
                // never -32768.
                int pcm = (int)Math.Round(Math.Max(-1f, Math.Min(1f, samples[i])) * 32767f);
                Short(44 + i * 2, pcm);             // keeps the low two bytes
            }
            return bytes;
        }
    }
}
