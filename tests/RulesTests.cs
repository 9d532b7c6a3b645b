/*
 * Checks the account field rules case by case. LoginError and PasswordError return the code of the
 * first rule broken, or null if none is; Score rates a password from 0 upward; EmailOk and
 * DiscordOk accept or refuse contact strings.
 */
using Xunit;

namespace AldaRio.Tests
{
    public class RulesTests
    {
        [Fact]
        public void A_login_is_refused_by_the_first_rule_it_breaks()
        {
            Assert.Equal("login_required", Rules.LoginError(""));
            // Three characters is too short.
            Assert.Equal("login_length", Rules.LoginError("abc"));
            Assert.Equal("login_chars", Rules.LoginError("al ice"));
            Assert.Null(Rules.LoginError("Alice7"));
        }

        [Fact]
        public void A_password_is_refused_by_the_first_rule_it_breaks()
        {
            Assert.Equal("pw_required", Rules.PasswordError("", "alice"));
            Assert.Equal("pw_length", Rules.PasswordError("Ab1!x", "alice"));
            Assert.Equal("pw_chars", Rules.PasswordError("Ab1 xyz!", "alice"));
            // The password holds the login in another case.
            Assert.Equal("pw_login", Rules.PasswordError("xALICE1!", "alice"));
            // Passes length, character and login checks, yet scores too low.
            Assert.Equal("pw_weak", Rules.PasswordError("ababab", "alice"));
            Assert.Null(Rules.PasswordError("Tr0ub4dor&3", "alice"));
        }

        [Fact]
        public void The_password_score_counts_length_and_kinds_and_caps_straight_runs()
        {
            Assert.Equal(0, Rules.Score("", ""));
            Assert.Equal(4, Rules.Score("Tr0ub4dor&3", "alice"));
            Assert.Equal(2, Rules.Score("tr0ub4", "alice"));
            // Nine characters with a digit scores only 1, because abcdefgh is a straight run.
            Assert.Equal(1, Rules.Score("abcdefgh1", "alice"));
        }

        [Fact]
        public void Contacts_need_a_plain_address_or_a_discord_name()
        {
            Assert.True(Rules.EmailOk("a.b@mail.example"));
            Assert.False(Rules.EmailOk("@mail.example"));
            Assert.False(Rules.EmailOk("a@b@mail.example"));
            Assert.False(Rules.EmailOk("a@mail."));
            Assert.False(Rules.EmailOk("a b@mail.example"));
            Assert.True(Rules.DiscordOk("player_1.x"));
            Assert.True(Rules.DiscordOk("old name#1234"));
            Assert.False(Rules.DiscordOk("p"));
            Assert.False(Rules.DiscordOk("old name#12"));
        }
    }
}
