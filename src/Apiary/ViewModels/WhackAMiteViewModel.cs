/*
 * Runs a tap-the-mite game over an image. A 400 ms timer moves one of four mite slots per tick to
 * a random cell of an 8-by-8 staggered grid, or off the grid, and a tap hides a mite and scores
 * it. ImageSizeUpdated turns the space available into margins and mite sizes so the grid lines up
 * with the picture. placeMites turns the stored logical row and column of each slot into the bound
 * grid row, column and visibility properties. The timer handler and SmashMite both write the RM/CM
 * fields and then call placeMites, so whichever runs last sets what is shown.
 */
using Apiary.Models;
using Apiary.Services;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.SimpleAudioPlayer;
using System;
using System.Threading.Tasks;

namespace Apiary.ViewModels
{
    public class WhackAMiteViewModel : BaseViewModel
    {
        /// <summary>
        /// Drives the game. It is created and started in the constructor and stopped only by
        /// LeaveWhackAMite. Its Elapsed handler runs on a System.Timers thread, not on the UI
        /// thread.
        /// </summary>
        System.Timers.Timer _MiteTimer;
        /// <summary>
        /// Takes the space available to the image and derives the layout from a picture that is 396
        /// by 636 in its own units. Example: with height 636 and width 300, the shown width is
        /// capped at 300, the mite width is about 15.9, the shown height is about 481.8 and the
        /// mite height is about 27.5. That gives LeftMargin 8, MiteWidth 16, TopMargin 91,
        /// MiteHeight 28, BottomMargin 84 and LabelHeight 19.
        /// </summary>
        public void ImageSizeUpdated(double height, double width)
        {
            double imageWidthShown = 0;
            double miteWidth = 0;
            double imageHeightShown = 0;
            double miteHeight = 0;
            // Width is worked out from the height at the image's aspect ratio. If that would be
            // wider than the given width, the given width is used instead.
            imageWidthShown = ((height / 636) * 396);
            if (imageWidthShown > width)
            {
                imageWidthShown = width;
            }
            miteWidth = imageWidthShown / 18.9;
            // Height is worked out from the width. If that would be taller than the given height,
            // the given height is used instead.
            imageHeightShown = (width / 396) * 636;
            if (imageHeightShown > height)
            {
                imageHeightShown = height;
            }
            miteHeight = imageHeightShown / 17.5;
            // The left and top margins centre the shown image in the given space and add half a
            // mite, so the grid starts half a mite inside the image edge. Convert.ToInt16 rounds
            // to the nearest whole number and throws if the value is beyond the Int16 range.
            int lm = Convert.ToInt16(((width - imageWidthShown) / 2) + (miteWidth / 2));
            int mw = Convert.ToInt16(miteWidth);
            int rm = 0;
            int tm = Convert.ToInt16(((height - imageHeightShown) / 2) + (miteHeight / 2));
            int mh = Convert.ToInt16(miteHeight);
            // The bottom margin is three mite heights, taken from the already rounded mh rather
            // than from miteHeight.
            int bm = Convert.ToInt16(mh * 3);
            int lh = Convert.ToInt16(miteHeight * .7);
            int sh = Convert.ToInt16(miteHeight * .7);
            // rm and vbm are fixed at 0, so the checks below never set RightMargin or
            // VeryBottomMargin here.
            int vbm = 0;
            // Only positive results are pushed to the bindings. A zero or negative value leaves
            // that property at its previous value.
            if (lm > 0)
                LeftMargin = lm;
            if (mw > 0)
                MiteWidth = mw;
            if (rm > 0)
                RightMargin = rm;
            if (tm > 0)
                TopMargin = tm;
            if (mh > 0)
                MiteHeight = mh;
            if (bm > 0)
                BottomMargin = bm;
            if (lh > 0)
                LabelHeight = lh;
            if (sh > 0)
                ScoreHeight = sh;
            if (vbm > 0)
                VeryBottomMargin = vbm;
        }
        /// <summary>
        /// One shared instance serves every tick, so successive draws come from the same sequence.
        /// </summary>
        Random random = new Random();
        /// <summary>
        /// The visibility flags start true, so all four mites show before the first placement runs.
        /// </summary>
        private bool enM1 = true;
        private bool enM2 = true;
        private bool enM3 = true;
        private bool enM4 = true;
        /// <summary>
        /// row and col hold the latest random draw. RM1 to RM4 and CM1 to CM4 are the logical
        /// positions of the four slots that placeMites reads, while rowM and colM below hold the
        /// converted grid positions that are shown.
        /// </summary>
        int row;
        int col;
        /// <summary>
        /// tickNumber cycles 1 to 4 and picks which slot the next tick moves. difficulty grows by
        /// 10 each tick and sets how often a mite appears.
        /// </summary>
        int tickNumber;
        int RM1;
        int RM2;
        int RM3;
        int RM4;
        int CM1;
        int CM2;
        int CM3;
        int CM4;
        int difficulty;
        private int leftMargin;
        private int rightMargin;
        private int miteWidth;
        private int topMargin;
        private int bottomMargin;
        private int veryBottomMargin;
        private int miteHeight;
        private int labelHeight;
        private int scoreHeight;
        private int killed;
        private int live;
        private int rowM1;
        private int rowM2;
        private int rowM3;
        private int rowM4;
        private int colM1;
        private int colM2;
        private int colM3;
        private int colM4;
        /// <summary>
        /// The timer starts at construction, so mites begin moving as soon as the view model
        /// exists. The screen size, in pixels divided by density, is only written to the console.
        /// </summary>
        public WhackAMiteViewModel()
        {
            _MiteTimer = new System.Timers.Timer(400);
            _MiteTimer.Elapsed += TimerElapsed;
            _MiteTimer.Start();
            double screenheight = App.ScreenHeight / App.ScreenDensity;
            double screenwidth = App.ScreenWidth / App.ScreenDensity;
            System.Console.WriteLine("screen? height: " + screenheight.ToString());
            System.Console.WriteLine("screen? width: " + screenwidth.ToString());
        }

        //Function takes a row and col for each mite and sets its grid row and column, hiding mites that are out of range
        private void placeMites(int r1, int c1, int r2, int c2, int r3, int c3, int r4, int c4)
        {
            // Rows and columns come in as 1 to 8, and the grid row is one more than the logical
            // row. Odd rows use column c*2-1 and even rows use c*2, which shifts alternate rows by
            // one grid column. Example: r=3, c=4 gives RowM 4 and ColM 7, while r=2, c=4 gives
            // RowM 3 and ColM 8.
            int rowOffset = 1;
            int colOffset = -1;
            int minRow = 1;
            int maxCol = 8;
            int minCol = 1;
            int maxRow = 8;


            if (r1 >= minRow && r1 <= maxRow && c1 >= minCol && c1 <= maxCol)
            {
                RowM1 = r1 + rowOffset;
                if (r1 % 2 != 0)
                {
                    ColM1 = c1 * 2 + colOffset;
                }
                else
                {
                    ColM1 = c1 * 2 + colOffset + 1;
                }
                EnM1 = true;
            }
            else
            {
                // A slot out of range keeps its old grid row and column, and only its visibility
                // flag changes.
                EnM1 = false;
            }
            if (r2 >= minRow && r2 <= maxRow && c2 >= minCol && c2 <= maxCol)
            {
                RowM2 = r2 + rowOffset;
                if (r2 % 2 != 0)
                {
                    ColM2 = c2 * 2 + colOffset;
                }
                else
                {
                    ColM2 = c2 * 2 + colOffset + 1;
                }
                EnM2 = true;
            }
            else
            {
                EnM2 = false;
            }
            if (r3 >= minRow && r3 <= maxRow && c3 >= minCol && c3 <= maxCol)
            {
                RowM3 = r3 + rowOffset;
                if (r3 % 2 != 0)
                {
                    ColM3 = c3 * 2 + colOffset;
                }
                else
                {
                    ColM3 = c3 * 2 + colOffset + 1;
                }
                EnM3 = true;
            }
            else
            {
                EnM3 = false;
            }
            if (r4 >= minRow && r4 <= maxRow && c4 >= minCol && c4 <= maxCol)
            {
                RowM4 = r4 + rowOffset;
                if (r4 % 2 != 0)
                {
                    ColM4 = c4 * 2 + colOffset;
                }
                else
                {
                    ColM4 = c4 * 2 + colOffset + 1;
                }
                EnM4 = true;
            }
            else
            {
                EnM4 = false;
            }
        }
        public int LeftMargin
        {
            get { return leftMargin; }
            set
            {
                leftMargin = value;
                RaisePropertyChanged("LeftMargin");
            }
        }
        public int MiteWidth
        {
            get { return miteWidth; }
            set
            {
                miteWidth = value;
                RaisePropertyChanged("MiteWidth");
            }
        }
        public int RightMargin
        {
            get { return rightMargin; }
            set
            {
                rightMargin = value;
                RaisePropertyChanged("RightMargin");
            }
        }
        public int TopMargin
        {
            get { return topMargin; }
            set
            {
                topMargin = value;
                RaisePropertyChanged("TopMargin");
            }
        }
        public int MiteHeight
        {
            get { return miteHeight; }
            set
            {
                miteHeight = value;
                RaisePropertyChanged("MiteHeight");
            }
        }
        public int BottomMargin
        {
            get { return bottomMargin; }
            set
            {
                bottomMargin = value;
                RaisePropertyChanged("BottomMargin");
            }
        }
        public int LabelHeight
        {
            get { return labelHeight; }
            set
            {
                labelHeight = value;
                RaisePropertyChanged("LabelHeight");
            }
        }
        public int ScoreHeight
        {
            get { return scoreHeight; }
            set
            {
                scoreHeight = value;
                RaisePropertyChanged("ScoreHeight");
            }
        }
        public int VeryBottomMargin
        {
            get { return veryBottomMargin; }
            set
            {
                veryBottomMargin = value;
                RaisePropertyChanged("VeryBottomMargin");
            }
        }
        public int Killed
        {
            get { return killed; }
            set
            {
                killed = value;
                RaisePropertyChanged("Killed");
            }
        }
        /// <summary>
        /// Values below 1 are stored as 0, so tapping more mites than have been counted cannot
        /// drive the count negative.
        /// </summary>
        public int Live
        {
            get { return live; }
            set
            {
                if (value < 1)
                    value = 0;
                live = value;
                RaisePropertyChanged("Live");
            }
        }
        public bool EnM1
        {
            get { return enM1; }
            set
            {
                enM1 = value;
                RaisePropertyChanged("EnM1");
            }
        }
        public bool EnM2
        {
            get { return enM2; }
            set
            {
                enM2 = value;
                RaisePropertyChanged("EnM2");
            }
        }
        public bool EnM3
        {
            get { return enM3; }
            set
            {
                enM3 = value;
                RaisePropertyChanged("EnM3");
            }
        }
        public bool EnM4
        {
            get { return enM4; }
            set
            {
                enM4 = value;
                RaisePropertyChanged("EnM4");
            }
        }
        public int RowM1
        {
            get { return rowM1; }
            set
            {
                rowM1 = value;
                RaisePropertyChanged("RowM1");
            }

        }
        public int RowM2
        {
            get { return rowM2; }
            set
            {
                rowM2 = value;
                RaisePropertyChanged("RowM2");
            }

        }
        public int RowM3
        {
            get { return rowM3; }
            set
            {
                rowM3 = value;
                RaisePropertyChanged("RowM3");
            }

        }
        public int RowM4
        {
            get { return rowM4; }
            set
            {
                rowM4 = value;
                RaisePropertyChanged("RowM4");
            }

        }
        public int ColM1
        {
            get { return colM1; }
            set
            {
                colM1 = value;
                RaisePropertyChanged("ColM1");
            }

        }
        public int ColM2
        {
            get { return colM2; }
            set
            {
                colM2 = value;
                RaisePropertyChanged("ColM2");
            }
        }
        public int ColM3
        {
            get { return colM3; }
            set
            {
                colM3 = value;
                RaisePropertyChanged("ColM3");
            }
        }

        public int ColM4
        {
            get { return colM4; }
            set
            {
                colM4 = value;
                RaisePropertyChanged("ColM4");
            }

        }
        /// <summary>
        /// Each getter builds a new Command for one slot, and the number it passes selects which RM
        /// field SmashMite sets to 20.
        /// </summary>
        public Xamarin.Forms.Command Mite1Command
        {
            get
            {
                return new Xamarin.Forms.Command(async () => await SmashMite(1));
            }
        }
        public Xamarin.Forms.Command Mite2Command
        {
            get
            {
                return new Xamarin.Forms.Command(async () => await SmashMite(2));
            }
        }
        public Xamarin.Forms.Command Mite3Command
        {
            get
            {
                return new Xamarin.Forms.Command(async () => await SmashMite(3));
            }
        }
        public Xamarin.Forms.Command Mite4Command
        {
            get
            {
                return new Xamarin.Forms.Command(async () => await SmashMite(4));
            }
        }
        /// <summary>
        /// A mite is hidden by moving its stored row to 20, which is outside 1..8, so placeMites
        /// turns it off at once.
        /// </summary>
        private async Task SmashMite(int miteNumber)
        {
            // The sound file is loaded again on every tap, just before it is played.
            var player = CrossSimpleAudioPlayer.Current;
            player.Load("Left Hook.mp3");
            player.Play();

            if (miteNumber == 1)
            {
                RM1 = 20;
            }
            if (miteNumber == 2)
            {
                RM2 = 20;
            }
            if (miteNumber == 3)
            {
                RM3 = 20;
            }
            if (miteNumber == 4)
            {
                RM4 = 20;
            }
            // Killed and Live change through their setters, so the bound score updates. All four
            // slots are then placed again so the tapped slot disappears.
            Killed++;
            Live--;
            placeMites(RM1, CM1, RM2, CM2, RM3, CM3, RM4, CM4);
        }
        /// <summary>
        /// Each tick moves exactly one slot. tickNumber goes 1, 2, 3, 4, 1 and so on, so each mite
        /// is redrawn every fourth tick, which is 1.6 s.
        /// </summary>
        protected async void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            int chance = 0;
            tickNumber++;
            if (tickNumber >= 5)
                tickNumber = 1;
            // chance is the exclusive upper bound for the row draw, and a mite shows only when the
            // row falls in 1 to 8. The thresholds are checked before difficulty is raised. From 10
            // to 200 chance is 80, which gives a 10% chance of showing. Above 800 chance is 8,
            // which gives rows 0 to 7, so 7 in 8 draws show a mite.
            if (difficulty > 0)
                chance = 80;
            if (difficulty > 200)
                chance = 40;
            if (difficulty > 400)
                chance = 20;
            if (difficulty > 600)
                chance = 12;
            if (difficulty > 800)
                chance = 8;
            // Past 1000 the value is reset to 1000, so from then on it swings between 1000 and
            // 1010 and chance stays 8.
            if (difficulty > 1000)
            {
                difficulty = 1000;
            }
            else
            {
                difficulty += 10;
            }
            // Slot 1 always uses chance 8, so mite 1 shows on 7 of 8 of its ticks at any
            // difficulty. This also covers the first tick, when difficulty is still 0.
            if (tickNumber == 1)
            {
                chance = 8;
            }
            // random.Next excludes its upper bound, so col is 1 to 7 and row is 0 to chance-1. A
            // row of 0 or anything above 8 hides the slot.
            col = random.Next(1, 8);
            row = random.Next(0, chance);
            // Live counts each mite that appears, even one that replaces a slot whose mite is
            // still showing. It is counted on the UI thread, where taps count it down.
            if (row > 0 && row < 9)
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => Live++);
            if (tickNumber == 1)
            {
                RM1 = row;
                CM1 = col;
                System.Console.WriteLine("Mite 1 " + RM1.ToString() + "," + CM1.ToString());
            }
            else if (tickNumber == 2)
            {
                RM2 = row;
                CM2 = col;
                System.Console.WriteLine("Mite 2 " + RM2.ToString() + "," + CM2.ToString());
            }
            else if (tickNumber == 3)
            {
                RM3 = row;
                CM3 = col;
                System.Console.WriteLine("Mite 3 " + RM3.ToString() + "," + CM3.ToString());
            }
            else
            {
                RM4 = row;
                CM4 = col;
                System.Console.WriteLine("Mite 4 " + RM4.ToString() + "," + CM4.ToString());
            }
            // All four slots are placed each tick, not just the one moved, so a slot smashed since
            // its last move stays hidden until its turn comes round.
            placeMites(RM1, CM1, RM2, CM2, RM3, CM3, RM4, CM4);
        }
        /// <summary>
        /// Stops the timer so no more ticks move mites. Without this call the handler keeps firing
        /// every 400 ms.
        /// </summary>
        public async Task LeaveWhackAMite()
        {
            _MiteTimer.Stop();
        }
    }
}
