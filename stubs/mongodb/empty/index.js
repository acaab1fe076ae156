// Stands in for dependencies of @push.rocks/smartmongo that the in-memory server does not use.
module.exports = {};
