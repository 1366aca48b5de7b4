/*
 * Builds, for each parent, a ranked list of possible matching contacts from a contact list. The
 * parent's names are compared first, by exact match or else by partial, prefix and nickname tiers,
 * and then by telephone. Each tier tags its hits through UpdatePotentialMatchingContacts, which
 * merges them by SimsPersonId into the shared working list _potentialMatchingContacts. Postcode,
 * gender, email, title and birth date then only add tags to candidates already found. The tags are
 * turned into a score, a capped percentage, bar widths and a colour, and the candidates are
 * wrapped with the parent in one result entry.
 */
#region using

using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using Common.Extensions;
using Common.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using static GalroLin.Helpers.Enums;
using static Common.Extensions.DateTimeExtensions;

#endregion

namespace SIMS.Processes
{
    public sealed class SimsContactProcess : ProcessBase
    {
        /// <summary>
        /// Working set of candidates for the parent being processed. It is recreated at the start
        /// of each parent's pass. UpdatePotentialMatchingContacts writes to it, and the prefix
        /// helpers and scoring loop read it, so those calls only make sense inside a pass.
        /// </summary>
        private List<SimsMatchingPerson> _potentialMatchingContacts;

        /// <summary>
        /// Returns one entry per parent that has at least one candidate; parents with no candidate
        /// are left out. The parent objects are changed: their Telephone is set. The candidate
        /// objects get tags, scores and display values, so an order of steps is needed: names
        /// first, then telephone, then the field comparisons, then scoring.
        /// </summary>
        public ObservableCollection<SimsMatchingPerson> FindMatchingContacts(List<Parent> parents, List<Student> selectedStudents, List<SimsMatchingPerson> simsContacts)
        {
            ObservableCollection<SimsMatchingPerson> simsMatchingPersons = new ObservableCollection<SimsMatchingPerson>();

            foreach (Parent parent in parents)
            {
                // A fresh list per parent keeps one parent's candidates and tags out of the next
                // parent's results.
                _potentialMatchingContacts = new List<SimsMatchingPerson>();

                string forename = parent.Forename ?? "";
                string surname = parent.Surname ?? "";

                // A parent with both names blank is skipped entirely, even if it has telephone
                // numbers, because the telephone tier sits inside this block.
                if (!forename.IsNullOrWhiteSpace() || !surname.IsNullOrWhiteSpace())
                {
                    // Exact match after ToLowerTrim on both sides, so "  Anna " and "anna" are
                    // equal. When any exact match exists, all the fuzzy name tiers below are
                    // skipped for this parent.
                    List<SimsMatchingPerson> exactMatchingPersons = simsContacts
                                                                        .Where(p => p.Forename.ToLowerTrim() == forename.ToLowerTrim() &&
                                                                                    p.Surname.ToLowerTrim() == surname.ToLowerTrim()).ToList();

                    if (exactMatchingPersons.Any())
                    {
                        UpdatePotentialMatchingContacts(exactMatchingPersons, "Exact same forename and surname");
                    }
                    else
                    {
                        // Partial match in either direction for each name part: the contact's name
                        // contains the parent's words or the parent's name contains the contact's,
                        // in all four combinations. Both forename and surname must match in some
                        // direction.
                        List<SimsMatchingPerson> partialMatchingPersons = simsContacts
                                                                            .Where(s => s.Forename.ContainWords(forename) && s.Surname.ContainWords(surname)
                                                                                    || s.Forename.ContainWords(forename) && surname.ContainWords(s.Surname)
                                                                                    || forename.ContainWords(s.Forename) && s.Surname.ContainWords(surname)
                                                                                    || forename.ContainWords(s.Forename) && surname.ContainWords(s.Surname))
                                                                            .ToList();
                        if (partialMatchingPersons.Any())
                        {
                            UpdatePotentialMatchingContacts(partialMatchingPersons, "Partial match on name");
                        }

                        bool hasForenameAndSurnameMatching = false;

                        // The length guard keeps Substring(0, 2) from throwing on a one-letter or
                        // blank forename.
                        if (forename.ToLowerTrim().Length >= 2)
                        {
                            string forenameFirstTwoCharacters = forename.ToLowerTrim().Substring(0, 2);

                            // Example: parent "Jonathan Smith" gives the prefix "jo". A contact
                            // "Joanna Smith" passes HasForenameMatching because "jo" matches and
                            // the surnames are equal.
                            List<SimsMatchingPerson> forenameMatchingPersons = simsContacts
                                                                                .Where(p => HasForenameMatching(p, _potentialMatchingContacts, forenameFirstTwoCharacters, surname))
                                                                                .ToList();

                            if (forenameMatchingPersons.IsNotEmpty())
                            {
                                hasForenameAndSurnameMatching = true;
                                UpdatePotentialMatchingContacts(forenameMatchingPersons, "Exact same surname and same first two characters in forename");
                            }
                        }
                        
                        // The surname-prefix tier runs only when the forename-prefix tier found
                        // nobody, so a contact gets at most one of the two 15-point prefix tags
                        // from this pass.
                        if (!hasForenameAndSurnameMatching && surname.ToLowerTrim().Length >= 2)
                        {
                            string surnameFirstTwoCharacters = surname.ToLowerTrim().Substring(0, 2);

                            List<SimsMatchingPerson> forenameMatchingPersons = simsContacts
                                                                                .Where(p => HasSurnameMatching(p, _potentialMatchingContacts, forename, surnameFirstTwoCharacters))
                                                                                .ToList();

                            if (forenameMatchingPersons.IsNotEmpty())
                            {
                                UpdatePotentialMatchingContacts(forenameMatchingPersons, "Exact same forename and same first two characters in surname");
                            }
                        }
                        
                        // Nickname candidates for each name part come from HistoricDocument. They
                        // are used as given, compared after ToLowerTrim in the next query.
                        List<string> similarForenames = HistoricDocument.FindPossibleNicknames(forename);
                        List<string> similarSurnames = HistoricDocument.FindPossibleNicknames(surname);

                        // Both the forename and the surname must equal one of their candidate
                        // nicknames. This tier and the next one run even when earlier tiers
                        // already matched, so one contact can carry several name tags.
                        List<SimsMatchingPerson> similarPersons = simsContacts
                                                                    .Where(p => similarForenames.Any(n => n.ToLowerTrim() == p.Forename.ToLowerTrim()) &&
                                                                                similarSurnames.Any(n => n.ToLowerTrim() == p.Surname.ToLowerTrim()))
                                                                    .ToList();
                        UpdatePotentialMatchingContacts(similarPersons, "Same nick name");

                        List<SimsMatchingPerson> partialMatchedPersons = simsContacts
                                                                            .Where(s => similarForenames.ContainWords(s.Forename) && similarSurnames.ContainWords(s.Surname))
                                                                            .ToList();
                        UpdatePotentialMatchingContacts(partialMatchedPersons, "Partial match on nick name");
                    }

                    // The telephone tier runs whether or not any name tier matched. It can
                    // therefore add a contact whose name differs completely from the parent's.
                    if (parent.Telephones.IsNotEmpty())
                    {
                        // Numbers are normalised with ToLowerTrimSpaces, and blank and repeated
                        // numbers are dropped. A contact number counts only when it equals one of
                        // these strings exactly.
                        List<string> telephones = parent.Telephones.Select(t => t.Number.IsNullOrWhiteSpace() ? string.Empty : t.Number.ToLowerTrimSpaces()).Where(t => t.IsNotNullOrWhiteSpace()).Distinct().ToList();

                        List<SimsMatchingPerson> sameTelephone = simsContacts
                                                                    .Where(p => p.UniqueTelephoneNumbers.Any(t => telephones.Contains(t)))
                                                                    .ToList();
                        UpdatePotentialMatchingContacts(sameTelephone, "Same telephone");
                    }

                    // The comparisons in this region filter _potentialMatchingContacts itself, so
                    // they never add new candidates; they only tag the existing ones.
                    if (_potentialMatchingContacts.IsNotEmpty())
                    {
                        #region Compare a  few fields

                        // The blank check on the parent's postcode stops two empty postcodes from
                        // counting as a match.
                        List<SimsMatchingPerson> samePostcode = _potentialMatchingContacts.Where(p => parent.Postcode.ToLowerTrim().IsNotNullOrWhiteSpace() && p.Postcode.ToLowerTrim() == parent.Postcode.ToLowerTrim()).ToList();
                        UpdatePotentialMatchingContacts(samePostcode, "Same Postcode");
                        
                        // Gender is compared only when the parent's value passes
                        // IsValidGenderFormat. A candidate with a blank gender gets neither the
                        // same-gender nor the different-gender tag.
                        if (parent.Gender.IsValidGenderFormat())
                        {
                            List<SimsMatchingPerson> sameGender = _potentialMatchingContacts.Where(p => p.Gender.ToLowerTrim() == parent.Gender.ToLowerTrim()).ToList();
                            // needClone is false here, so the tags are added straight onto the
                            // objects already held in _potentialMatchingContacts.
                            UpdatePotentialMatchingContacts(sameGender, "Same gender", false);

                            List<SimsMatchingPerson> differentGender = _potentialMatchingContacts.Where(p => p.Gender.IsNotNullOrWhiteSpace() && p.Gender.ToLowerTrim() != parent.Gender.ToLowerTrim()).ToList();
                            UpdatePotentialMatchingContacts(differentGender, "Different gender", false);
                        }

                        if (parent.Email.IsNotNullOrWhiteSpace())
                        {
                            List<SimsMatchingPerson> sameEmail = _potentialMatchingContacts.Where(p => p.UniqueEmailAddresses.Any(e => e.ToLowerTrim() == parent.Email.ToLowerTrim())).ToList();
                            UpdatePotentialMatchingContacts(sameEmail, "Same email", false);
                        }

                        List<SimsMatchingPerson> sameTitle = _potentialMatchingContacts.Where(p => parent.Title.ToLowerTrim().IsNotNullOrWhiteSpace() && p.Title.ToLowerTrim() == parent.Title.ToLowerTrim()).ToList();
                        UpdatePotentialMatchingContacts(sameTitle, "Same title", false);

                        // The birth date comparison is skipped when the parent's birthday is null
                        // or at either DateTime extreme.
                        if (parent.Birthday != null && parent.Birthday != DateTime.MinValue && parent.Birthday != DateTime.MaxValue)
                        {
                            List<SimsMatchingPerson> sameDob = _potentialMatchingContacts.Where(p => p.Birthday == parent.Birthday).ToList();
                            UpdatePotentialMatchingContacts(sameDob, "Same Date of birth", false);
                        }

                        #endregion

                        foreach (SimsMatchingPerson matchingPerson in _potentialMatchingContacts)
                        {
                            // Tags can repeat after several merges in
                            // UpdatePotentialMatchingContacts, so they are made distinct here;
                            // each tag then adds its points at most once.
                            matchingPerson.MatchedByData = matchingPerson.MatchedByData.Distinct().ToList();
                            matchingPerson.MismatchedByData = matchingPerson.MismatchedByData.Distinct().ToList();

                            // The score is rebuilt from the tags on every pass rather than
                            // accumulated, so it matches the tags exactly. The label strings here
                            // must stay identical to those passed to
                            // UpdatePotentialMatchingContacts.
                            matchingPerson.MatchingScore = 0;

                            if (matchingPerson.MatchedByData.Contains("Exact same forename and surname"))
                            {
                                matchingPerson.MatchingScore += 70;
                            }

                            if (matchingPerson.MatchedByData.Contains("Partial match on name"))
                            {
                                matchingPerson.MatchingScore += 30;
                            }

                            if (matchingPerson.MatchedByData.Contains("Exact same surname and same first two characters in forename"))
                            {
                                matchingPerson.MatchingScore += 15;
                            }

                            if (matchingPerson.MatchedByData.Contains("Exact same forename and same first two characters in surname"))
                            {
                                matchingPerson.MatchingScore += 15;
                            }

                            if (matchingPerson.MatchedByData.Contains("Same nick name"))
                            {
                                matchingPerson.MatchingScore += 10;
                            }

                            if (matchingPerson.MatchedByData.Contains("Partial match on nick name"))
                            {
                                matchingPerson.MatchingScore += 10;
                            }

                            if (matchingPerson.MatchedByData.Contains("Same Postcode"))
                            {
                                matchingPerson.MatchingScore += 30;
                            }

                            if (matchingPerson.MatchedByData.Contains("Same telephone"))
                            {
                                matchingPerson.MatchingScore += 80;
                            }

                            if (matchingPerson.MatchedByData.Contains("Same email"))
                            {
                                matchingPerson.MatchingScore += 30;
                            }

                            if (matchingPerson.MatchedByData.Contains("Same title"))
                            {
                                matchingPerson.MatchingScore += 5;
                            }

                            if (matchingPerson.MatchedByData.Contains("Same gender"))
                            {
                                matchingPerson.MatchingScore += 10;
                            }

                            // Different gender is the only tag read from MismatchedByData and the
                            // only one that lowers the score.
                            if (matchingPerson.MismatchedByData.Contains("Different gender"))
                            {
                                matchingPerson.MatchingScore -= 5;
                            }

                            if (matchingPerson.MatchedByData.Contains("Same Date of birth"))
                            {
                                matchingPerson.MatchingScore += 20;
                            }

                            // Scores of 100 and above are capped at 1. Example: exact name 70 plus
                            // same telephone 80 gives 150, so the percentage is 1. Partial name 30
                            // plus same postcode 30 gives 60, so the percentage is 0.6.
                            matchingPerson.MatchingPercentage = matchingPerson.MatchingScore >= 100 ? 1 : matchingPerson.MatchingScore * 1f / 100;
                            // The two star-sized lengths always add up to 1, so the matched part
                            // and the remaining part split the bar in proportion. At 0.6 the bar
                            // is split 0.6 to 0.4.
                            matchingPerson.MatchingGridLength = new GridLength(matchingPerson.MatchingPercentage, GridUnitType.Star);
                            matchingPerson.MatchingGridLengthRemaining = new GridLength(1 - matchingPerson.MatchingPercentage, GridUnitType.Star);
                            matchingPerson.MatchingColor = CalculateMatchingScore(matchingPerson.MatchingPercentage);
                        }

                        // The parent's Telephone is rebuilt from its Telephones list before the
                        // parent is stored in the result.
                        parent.Telephone = parent.Telephones.ToTelephone();

                        // GalroLinStudent is the first selected student whose GalroLinId equals
                        // the parent's GalroLinStudentId, or null when none matches.
                        SimsMatchingPerson simsMatchingPerson = new SimsMatchingPerson()
                        {
                            UniqueId = Guid.NewGuid().ToString(),
                            GalroLinParent = parent,
                            MatchingContacts = _potentialMatchingContacts.OrderByDescending(c => c.MatchingScore).ToList(),
                            GalroLinStudent = selectedStudents.FirstOrDefault(s => s.GalroLinId == parent.GalroLinStudentId)
                        };
                        // First() cannot fail here because the list is non-empty after the check
                        // above. OrderByDescending is stable, so on tied scores the candidate
                        // added earliest is marked as best match.
                        simsMatchingPerson.MatchingContacts.First().ContactsMatchingOption = ContactsMatchingOptions.BestMatch;
                        
                        simsMatchingPersons.Add(simsMatchingPerson);
                    }
                }
            }

            return simsMatchingPersons;
        }

        /// <summary>
        /// Tags each contact in the list with the label matchedBy and merges it into
        /// _potentialMatchingContacts by SimsPersonId. A contact seen for the first time is
        /// appended with option None. An existing entry absorbs the new contact's tags instead, so
        /// each SimsPersonId appears once in the working set.
        /// </summary>
        private void UpdatePotentialMatchingContacts(List<SimsMatchingPerson> potentialMatchingContacts, string matchedBy, bool needClone = true)
        {
            // needClone is true for the name and telephone tiers, whose lists come straight from
            // the contacts passed in. The comparison region passes false because its lists are
            // drawn from the working set itself.
            List<SimsMatchingPerson> datas = (needClone ? potentialMatchingContacts.Clone() : potentialMatchingContacts);
            foreach (SimsMatchingPerson matchingContact in datas)
            {
                // Tag lists with no entries are replaced by new lists, so the Add calls below have
                // a list to write to.
                if (matchingContact.MatchedByData.IsEmpty())
                {
                    matchingContact.MatchedByData = new List<string>();
                }

                if (matchingContact.MismatchedByData.IsEmpty())
                {
                    matchingContact.MismatchedByData = new List<string>();
                }

                // Every label goes to MatchedByData except "Different gender", which goes to
                // MismatchedByData. A label not listed here adds no tag, but the contact is still
                // merged below.
                switch (matchedBy)
                {
                    case "Exact same forename and surname":
                        matchingContact.MatchedByData.Add("Exact same forename and surname");
                        break;

                    case "Partial match on name":
                        matchingContact.MatchedByData.Add("Partial match on name");
                        break;

                    case "Exact same surname and same first two characters in forename":
                        matchingContact.MatchedByData.Add("Exact same surname and same first two characters in forename");
                        break;

                    case "Exact same forename and same first two characters in surname":
                        matchingContact.MatchedByData.Add("Exact same forename and same first two characters in surname");
                        break;

                    case "Same nick name":
                        matchingContact.MatchedByData.Add("Same nick name");
                        break;

                    case "Partial match on nick name":
                        matchingContact.MatchedByData.Add("Partial match on nick name");
                        break;

                    case "Same Postcode":
                        matchingContact.MatchedByData.Add("Same Postcode");
                        break;

                    case "Same telephone":
                        matchingContact.MatchedByData.Add("Same telephone");
                        break;

                    case "Same email":
                        matchingContact.MatchedByData.Add("Same email");
                        break;

                    case "Same title":
                        matchingContact.MatchedByData.Add("Same title");
                        break;

                    case "Same gender":
                        matchingContact.MatchedByData.Add("Same gender");
                        break;

                    case "Different gender":
                        matchingContact.MismatchedByData.Add("Different gender");
                        break;

                    case "Same Date of birth":
                        matchingContact.MatchedByData.Add("Same Date of birth");
                        break;
                }

                // The merge is keyed only on SimsPersonId. Two contacts with the same id are
                // treated as one candidate and their tags are combined.
                SimsMatchingPerson existedMatchingContact = _potentialMatchingContacts.FirstOrDefault(c => c.SimsPersonId == matchingContact.SimsPersonId);
                if (existedMatchingContact == null)
                {
                    matchingContact.ContactsMatchingOption = ContactsMatchingOptions.None;
                    _potentialMatchingContacts.Add(matchingContact);
                }
                else
                {
                    existedMatchingContact.MatchedByData.AddRange(matchingContact.MatchedByData ?? new List<string>());
                    existedMatchingContact.MismatchedByData.AddRange(matchingContact.MismatchedByData ?? new List<string>());
                }
            }
        }

        /// <summary>
        /// Returns true when the contact's forename, after ToLowerTrim, is at least two characters
        /// and starts with the parent's two-character prefix, and its surname equals the parent's
        /// surname after ToLowerTrim. A contact already tagged as an exact name match in the passed
        /// list is rejected first.
        /// </summary>
        private bool HasForenameMatching(SimsMatchingPerson matchingSimsPerson, List<SimsMatchingPerson> potentialMatchingContacts, string forenameFirstTwoCharacters, string surname)
        {
            if (potentialMatchingContacts.Any(c => c.SimsPersonId == matchingSimsPerson.SimsPersonId && c.MatchedByData.Contains("Exact same forename and surname")))
            {
                return false;
            }

            // The contact-side length check guards Substring(0, 2) in the same way as the
            // parent-side check in FindMatchingContacts.
            if (matchingSimsPerson.Forename.IsNotNullOrWhiteSpace() && matchingSimsPerson.Forename.ToLowerTrim().Length >= 2 && forenameFirstTwoCharacters == matchingSimsPerson.Forename.ToLowerTrim().Substring(0, 2)
                && surname.ToLowerTrim() == matchingSimsPerson.Surname.ToLowerTrim())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Mirrors HasForenameMatching with the roles swapped. The forenames must be equal after
        /// ToLowerTrim, and the contact's surname must start with the parent's two-character
        /// surname prefix.
        /// </summary>
        private bool HasSurnameMatching(SimsMatchingPerson matchingSimsPerson, List<SimsMatchingPerson> potentialMatchingContacts, string forename, string surnameFirstTwoCharacters)
        {
            if (potentialMatchingContacts.Any(c => c.SimsPersonId == matchingSimsPerson.SimsPersonId && c.MatchedByData.Contains("Exact same forename and surname")))
            {
                return false;
            }

            if (matchingSimsPerson.Surname.IsNotNullOrWhiteSpace() && matchingSimsPerson.Surname.ToLowerTrim().Length >= 2 && forename.ToLowerTrim() == matchingSimsPerson.Forename.ToLowerTrim()
                && surnameFirstTwoCharacters == matchingSimsPerson.Surname.ToLowerTrim().Substring(0, 2))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps a percentage to a brush. Below 0 gives transparent, 0 to 0.3 gives red, above 0.3
        /// up to 0.7 gives orange, and above 0.7 gives green. For example, 0.3 is red, 0.6 is
        /// orange and 0.71 is green.
        /// </summary>
        private SolidColorBrush CalculateMatchingScore(double matchingPercentage)
        {
            if (matchingPercentage < 0)
            {
                return SharedConstants.COLOR_TRANSPARENT;
            }
            else if (matchingPercentage <= 0.3)
            {
                return SharedConstants.COLOR_CHART_RED;
            }
            else if (matchingPercentage > 0.3 && matchingPercentage <= 0.7)
            {
                return SharedConstants.COLOR_CHART_ORANGE;
            }

            return SharedConstants.COLOR_CHART_GREEN;
        }
    }
}
