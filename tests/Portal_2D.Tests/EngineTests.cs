/*
 * Tests engine parts directly rather than through menus. Most tests build one object, drive it
 * with GameTime values from Seconds, and read back counts or positions. The cache test saves
 * LevelDirectory's lists and then loads a second copy of the game assembly in a collectible load
 * context. That copy's static constructor reads the cache, and its fields are inspected through
 * reflection and dynamic before the context is unloaded.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework.Animation;
using System.Runtime.Loader;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.ParticleSystem;
using Portal_2D.Online;
using Xunit;

namespace Portal_2D.Tests
{
    public class EngineTests
    {
        static GameTime Seconds(float seconds)
        {
            // The argument becomes the elapsed time; the total time stays at zero.
            return new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds));
        }

        [Fact]
        public void ParticlesAgeOutAfterTheirDuration()
        {
            ParticleSystem system = new ParticleSystem(TestGame.Game) { Duration = 1 };
            system.AddInstance(Vector3.Zero);
            system.Update(Seconds(0.5f));
            ParticleRef moving = system.AddInstance(Vector3.One, Vector3.Up, 0, 1);
            moving.Colour = Color.Red;
            system.Update(Seconds(0.4f));
            // Duration is 1. Here the first particle is 0.9 s old and the second 0.4 s, so both
            // remain. After 0.2 s more the first is 1.1 s old and gone; after another 0.5 s the
            // second is 1.1 s old and gone.
            Assert.Equal(2, system.ParticleCount);
            system.Update(Seconds(0.2f));
            Assert.Equal(1, system.ParticleCount);
            system.Update(Seconds(0.5f));
            Assert.Equal(0, system.ParticleCount);
            system.Unload();
        }

        [Fact]
        public void TrailNodesAreFoundAndMovedWhereTheyAreDrawn()
        {
            // Half gravity times age squared, as Update draws them: 0.05 down after 0.1 s
            BilboardChain trail = new BilboardChain(TestGame.Game);
            // Starting at (2, 0, 0), the node has fallen 0.05 after 0.1 s, which is half of 10
            // times 0.01.
            trail.AddChain(new Vector3(2, 0, 0));
            trail.Update(Seconds(0.1f));
            BilboardChain.Node node = trail.GetChain(0);
            Assert.Equal(-0.05f, node.GetPosition(trail).Y, 4);
            // Setting a position and reading it back goes through the same fall, so setting zero
            // reads back as zero length.
            node.SetPosition(trail, Vector3.Zero);
            Assert.Equal(0, node.GetPosition(trail).Length(), 4);

            BilboardChainSystem system = new BilboardChainSystem(TestGame.Game);
            // The chain system keeps chains by id and must apply the same fall to its nodes.
            int chain = system.NewChain().Id;
            system.AddNode(chain, new Vector3(2, 0, 0));
            system.Update(Seconds(0.1f));
            BilboardChainSystem.Node systemNode = system.GetNode(chain, 0);
            Assert.Equal(-0.05f, systemNode.GetPosition(system).Y, 4);
            systemNode.SetPosition(system, Vector3.Zero);
            Assert.Equal(0, systemNode.GetPosition(system).Length(), 4);
        }

        /// <summary>
        /// A property tree for the binding test: Other is set and Child is left null.
        /// </summary>
        public class Holder
        {
            public string Name { get; set; }
            public Holder Child { get; set; }
            public Holder Other { get; set; }
        }

        [Fact]
        public void DottedNamesBindOnlyAlongTheirPath()
        {
            GameInterface names = new GameInterface();
            names.Sources.Add(new Holder { Other = new Holder() });
            // A path binds only when every step resolves. Other leads to a Holder; Missing is no
            // property; Child is null, so Child.Other.Name gives null.
            Assert.NotNull(names.GetProperty("Other.Name"));
            Assert.Null(names.GetProperty("Missing.Name"));
            Assert.Null(names.GetProperty("Child.Other.Name"));
        }

        [Fact]
        public void AMissingPageFileIsReportedAsMissing()
        {
            // ThrowsAny also accepts IOException subclasses, such as a file-not-found error.
            Assert.ThrowsAny<System.IO.IOException>(() => XmlFactory<Portal_2D.States.GUI.GUIContainer>.Create("NoSuchPage"));
        }

        [Fact]
        public void AnUnknownTouchLeavesThePerformanceAsItIs()
        {
            Performance performance = new Performance();
            performance.UpdatePosition(1, Vector2.One);
            performance.AddTouch(1, new Performance.Touch { Id = 1 });
            // Touch 1 is added with a zero position. The update for id 2 matches no touch, so both
            // the position and the drag distance stay at zero, as does the update made before any
            // touch existed.
            performance.UpdatePosition(2, new Vector2(50, 0));
            Assert.Equal(Vector2.Zero, performance.Touches[0].Position);
            Assert.Equal(Vector2.Zero, performance.DragDistance);
        }

        [Fact]
        public void VectorsReadBackUnderACommaCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German formatting uses a comma as the decimal mark, so text written or read with the
            // current culture would not give the same vector back.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Vector3 vector = new Vector3(1.5f, -2.25f, 3);
                Assert.Equal(vector, Vector3Extension.Parse(Vector3Extension.ToString(vector)));
            }
            finally
            {
                // Restoring the culture in finally keeps a failed assert from leaving other tests
                // under German formatting.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ThePlayerLoadsWithItsSkeletonAndClips()
        {
            AnimatedModel player = TestGame.Game.Content.Load<AnimatedModel>("Player");
            Assert.Contains(player.Model.Meshes, mesh => mesh.Name == "gun");
            Animation animation = player.Animation;
            Assert.Equal(new[] { "idle", "walk", "push", "aim", "shoot" }, animation.Animations.Select(clip => clip.Name));
            // A second's clip sampled at 30 frames a second, every frame posing every bone
            Assert.Equal(31, animation.Animations[0].Frames.Length);
            Assert.All(animation.Animations.SelectMany(clip => clip.Frames), frame => Assert.Equal(animation.BoneCount, frame.BoneTransforms.Length));
            // Each bone's parent index is lower than its own, so parents come before children.
            for (int bone = 0; bone < animation.BoneCount; bone++)
                Assert.True(animation.BoneParents[bone] < bone);
            Assert.Equal(animation.BoneCount, animation.InverseBindPose.Length);

            // Posed right after the first request, before any play has faded in
            AnimationPlayer poser = new AnimationPlayer(animation);
            poser.RequestAnimation(new AnimationState { Sequence = animation.Animations[0], PlayMode = AnimationState.PlayModeE.Loop });
            // Only M11 of each skinning matrix is checked for NaN or infinity.
            Assert.All(poser.GetSkinningMatrices(Matrix.Identity), matrix => Assert.False(float.IsNaN(matrix.M11) || float.IsInfinity(matrix.M11)));
        }

        [Fact]
        public void LevelDirectoryCacheReadsBackWhatItSaved()
        {
            // All three lists are cleared so the saved cache holds only the entries this test
            // adds.
            LevelDirectory.PopularLevels.Clear();
            LevelDirectory.MyLevels.Clear();
            LevelDirectory.NewestLevels.Clear();
            LevelDirectory.AuthorEntry author = LevelDirectory.GetAuthor(7);
            author.Name = "maker";
            LevelDirectory.LocalAuthor = author;
            LevelDirectory.LevelEntry level = LevelDirectory.GetLevel(3);
            level.Name = "Pits";
            level.Data = "<level />";
            level.Author = author;
            LevelDirectory.PopularLevels.Add(level);
            LevelDirectory.MyLevels.Add(level);
            // A level with a null name must load back with a null name.
            LevelDirectory.GetLevel(4).Name = null;
            LevelDirectory.NewestLevels.Add(LevelDirectory.GetLevel(4));
            LevelDirectory.SaveState();
            // Saving leaves the live lists as they were.
            Assert.Single(LevelDirectory.PopularLevels);

            // The next start: a fresh copy of the game's code reads the cache in its static constructor
            AssemblyLoadContext nextStart = new AssemblyLoadContext("next start", true);
            // The collectible context loads the assembly from its file, so its LevelDirectory is a
            // separate type whose static state starts from the saved cache.
            Type directory = nextStart.LoadFromAssemblyPath(typeof(LevelDirectory).Assembly.Location).GetType(typeof(LevelDirectory).FullName);
            // The copy's types differ from this test's types, so fields are read by reflection and
            // members through dynamic.
            dynamic popular = directory.GetField("PopularLevels").GetValue(null);
            dynamic mine = directory.GetField("MyLevels").GetValue(null);
            dynamic newest = directory.GetField("NewestLevels").GetValue(null);
            dynamic localAuthor = directory.GetField("LocalAuthor").GetValue(null);

            Assert.Equal("maker", (string)localAuthor.Name);
            Assert.Equal(1, (int)popular.Count);
            Assert.Equal(3, (int)popular[0].Id);
            Assert.Equal("Pits", (string)popular[0].Name);
            Assert.Equal("<level />", (string)popular[0].Data);
            // Sameness shows the cache restores shared references: the local author and the level
            // kept in two lists each come back as one instance.
            Assert.Same(localAuthor, popular[0].Author);
            Assert.Equal(1, (int)mine.Count);
            Assert.Same(popular[0], mine[0]);
            Assert.Null((string)newest[0].Name);
            // Unloading lets the second copy be collected once nothing refers to it.
            nextStart.Unload();
        }
    }
}
